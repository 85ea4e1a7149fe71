/*
 * Immutable positional records that carry procurement data: full resources, search hits, dashboard
 * counts and process links, with no behaviour of their own.
 */
namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// Fields keeps raw JSON values per key, so each consumer reads their types; record equality
/// compares both dictionaries by reference.
/// </summary>
public sealed record ProcurementResourceDto(
    Guid ResourceId,
    string ResourceKind,
    string? Number,
    string? Title,
    string? Subtitle,
    string Status,
    Guid? LegalEntityId,
    int? RowVersion,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? UpdatedAt,
    bool Sealed,
    IReadOnlyDictionary<string, System.Text.Json.JsonElement> Fields,
    IReadOnlyDictionary<string, string> Links);

public sealed record ProcurementSearchResultDto(
    Guid ResourceId,
    string ResourceKind,
    string Title,
    string? Subtitle,
    string? Status,
    string DeepLink);

/// <summary>
/// ByLegalEntity nests a second count map under each outer string key.
/// </summary>
public sealed record ProcurementDashboardDto(
    IReadOnlyDictionary<string, int> Counts,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> ByLegalEntity);

public sealed record ProcurementProcessResourceDto(
    string ResourceKind,
    Guid ResourceId,
    string Label,
    string DeepLink);
