/*
 * Immutable records for changing inventory assets: ownership, organization, location, retirement,
 * and adding or replacing identifiers. Each of the four asset changes carries an expected row
 * version and a reason.
 */
using System;

namespace FireDB.Shared.DTOs.Inventory
{
    public sealed record InventoryOwnershipTransferDto(
        Guid OwnerEntityId,
        long ExpectedRowVersion,
        string Reason);

    /// <summary>
    /// OrtswehrId is nullable, so this record can also carry null.
    /// </summary>
    public sealed record InventoryOrganizationAssignmentDto(
        int? OrtswehrId,
        long ExpectedRowVersion,
        string Reason);

    public sealed record InventoryAssetLocationChangeDto(
        Guid LocationId,
        long ExpectedRowVersion,
        string Reason);

    public sealed record InventoryAssetRetirementDto(
        long ExpectedRowVersion,
        string Reason);

    public sealed record InventoryIdentifierCreateDto(
        string IdentifierType,
        string Namespace,
        string Value,
        string? Issuer,
        bool IsPrimary);

    /// <summary>
    /// Unlike the create record, this has no identifier type, IsPrimary is nullable, and it adds a
    /// correlation id.
    /// </summary>
    public sealed record InventoryIdentifierReplaceDto(
        string Namespace,
        string Value,
        string? Issuer,
        bool? IsPrimary,
        Guid CorrelationId);

    public sealed record InventoryOwnerOptionDto(
        Guid LegalEntityId,
        string DisplayName);
}
