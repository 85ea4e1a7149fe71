/*
 * Immutable records carry inventory data: station choices, the permissions and option lists for
 * creating an asset, and filter, sort and paging parameters for article and asset lists.
 */
namespace FireDB.Shared.DTOs.Inventory;

public sealed record InventoryStationOptionDto(
    int OrtswehrId,
    string DisplayName);

public sealed record InventoryAssetCreationContextDto(
    bool CanCreate,
    bool CanEdit,
    bool CanManageOwnership,
    bool CanManageOrganization,
    bool CanManageLocation,
    bool CanRetire,
    IReadOnlyList<InventoryOwnerOptionDto> Owners,
    IReadOnlyList<InventoryStationOptionDto> Stations);

/// <summary>
/// Every parameter has a default, so an empty query asks for offset 0, limit 50, sorted by name
/// ascending.
/// </summary>
public sealed record InventoryArticleQuery(
    string? Search = null,
    Guid? CategoryId = null,
    string? AssetMode = null,
    bool? Archived = null,
    string SortBy = "name",
    string Direction = "asc",
    int Offset = 0,
    int Limit = 50);

/// <summary>
/// Paging defaults match the article query; sorting defaults to inventoryNumber ascending.
/// </summary>
public sealed record InventoryAssetQuery(
    string? Search = null,
    Guid? CategoryId = null,
    string? Status = null,
    Guid? OwnerId = null,
    int? OrtswehrId = null,
    Guid? LocationId = null,
    Guid? ArticleId = null,
    string SortBy = "inventoryNumber",
    string Direction = "asc",
    int Offset = 0,
    int Limit = 50);
