/*
 * Read-only lookup records bundled into one catalog for procurement forms, with each article,
 * member and role entry exposing a PickerLabel string for display in selection lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FireDB.Shared.DTOs.Procurement;

public sealed record ProcurementArticleCatalogItemDto(
    Guid Id,
    string Number,
    string Name,
    string? Unit,
    string? Manufacturer,
    string? Model)
{
    /// <summary>
    /// The label joins the number and name with " · ", so number "A-7" and name "Hose" give "A-7 ·
    /// Hose".
    /// </summary>
    public string PickerLabel => Number + " · " + Name;
}

public sealed record ProcurementMemberCatalogItemDto(
    Guid Id,
    string Name,
    int? StationId,
    string? Phone = null,
    string? Email = null)
{
    /// <summary>
    /// Parts that are null or whitespace are dropped before joining, so a member with StationId 3,
    /// no phone and an email gives "name · Ortswehr 3 · email".
    /// </summary>
    public string PickerLabel => string.Join(" · ", new[]
        {
            Name,
            StationId is null ? null : $"Ortswehr {StationId}",
            Phone,
            Email
        }.Where(x => !string.IsNullOrWhiteSpace(x)));
}

public sealed record ProcurementRoleScopeDto(
    string Type,
    string Reference);

public sealed record ProcurementRoleCatalogItemDto(
    string Id,
    string Name,
    IReadOnlyList<ProcurementRoleScopeDto>? ApprovalScopes = null)
{
    public string PickerLabel => Name;
}

/// <summary>
/// The six lists travel together, so one instance supplies every picker's options at once.
/// </summary>
public sealed record ProcurementOperationalCatalogDto(
    IReadOnlyList<ProcurementCatalogItemDto> LegalEntities,
    IReadOnlyList<ProcurementStationCatalogItemDto> Stations,
    IReadOnlyList<ProcurementArticleCatalogItemDto> Articles,
    IReadOnlyList<ProcurementCatalogItemDto> Suppliers,
    IReadOnlyList<ProcurementMemberCatalogItemDto> Members,
    IReadOnlyList<ProcurementRoleCatalogItemDto> Roles);
