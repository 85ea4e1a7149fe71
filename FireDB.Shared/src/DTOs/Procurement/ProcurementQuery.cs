/*
 * Bundles optional filter, sort and paging values, and every filter defaults to null.
 */
namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// Offset defaults to 0, Limit to 50 and Direction to "desc".
/// </summary>
public sealed record ProcurementQuery(
    string? Search = null,
    string? Status = null,
    Guid? LegalEntityId = null,
    Guid? CreatorId = null,
    Guid? CategoryId = null,
    DateOnly? DateFrom = null,
    DateOnly? DateTo = null,
    string? SortBy = null,
    string Direction = "desc",
    int Offset = 0,
    int Limit = 50,
    int? OrtswehrId = null);
