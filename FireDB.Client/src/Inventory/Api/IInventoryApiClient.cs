/*
 * Declares the asynchronous client surface for inventory data: paged reads of articles, assets and
 * stocks, asset and stock timelines, location and category trees, and writes on stock quantities,
 * assets and their identifiers. Reads return shared DTOs, while most writes return a bare Task and
 * asset creation returns a result DTO. Every member takes an optional CancellationToken. The
 * repositories below delegate to it.
 */
using FireDB.Client.Http;
using FireDB.Shared.DTOs.Inventory;

namespace FireDB.Client.Inventory.Api;

/// <summary>
/// Platform-neutral access area for the v0.2 Inventory assets and locations.
/// </summary>
public interface IInventoryApiClient
{
    Task<InventoryPageDto<InventoryArticleSummaryDto>> GetArticlesAsync(InventoryArticleQuery query, CancellationToken ct = default);
    Task<InventoryArticleDetailDto> GetArticleAsync(Guid articleId, CancellationToken ct = default);
    Task<InventoryPageDto<InventoryAssetSummaryDto>> GetAssetsAsync(InventoryAssetQuery query, CancellationToken ct = default);
    Task<InventoryAssetDetailDto> GetAssetAsync(Guid assetId, CancellationToken ct = default);
    /// <summary>
    /// Returns one page of an asset's timeline. The optional type narrows the entries, and offset
    /// and limit default to the first 25 entries.
    /// </summary>
    Task<InventoryTimelinePageDto> GetAssetTimelineAsync(Guid assetId, string? type = null, int offset = 0, int limit = 25, CancellationToken ct = default);
    Task<InventoryPageDto<InventoryStockSummaryDto>> GetStocksAsync(InventoryStockQuery query, CancellationToken ct = default);
    Task<InventoryStockSummaryDto> GetStockAsync(Guid stockId, CancellationToken ct = default);
    Task<InventoryTimelinePageDto> GetStockTimelineAsync(Guid stockId, int offset = 0, int limit = 25, CancellationToken ct = default);
    Task<InventoryStockContextDto> GetStockContextAsync(CancellationToken ct = default);
    /// <summary>
    /// Receive, issue and adjust post a stock change and return no payload, so a caller that needs
    /// the resulting quantity has to read the stock again, for example with GetStockAsync.
    /// </summary>
    Task ReceiveStockAsync(Guid stockId, InventoryStockMovementDto movement, CancellationToken ct = default);
    Task IssueStockAsync(Guid stockId, InventoryStockMovementDto movement, CancellationToken ct = default);
    Task AdjustStockAsync(Guid stockId, InventoryStockAdjustmentDto adjustment, CancellationToken ct = default);
    /// <summary>
    /// Location paging defaults to 50 entries, twice the timeline default, and takes an optional
    /// search text.
    /// </summary>
    Task<InventoryPageDto<InventoryLocationDto>> GetLocationsAsync(string? search = null, int offset = 0, int limit = 50, CancellationToken ct = default);
    Task<IReadOnlyList<InventoryLocationTreeNodeDto>> GetLocationTreeAsync(CancellationToken ct = default);
    Task<IReadOnlyList<InventoryCategoryTreeNodeDto>> GetCategoryTreeAsync(CancellationToken ct = default);
    Task<InventoryAssetCreationContextDto> GetAssetCreationContextAsync(CancellationToken ct = default);
    Task<InventoryAssetCreateResultDto> CreateAssetAsync(InventoryAssetCreateDto asset, CancellationToken ct = default);
    Task UpdateAssetAsync(Guid assetId, InventoryAssetUpdateDto asset, CancellationToken ct = default);
    Task TransferOwnershipAsync(Guid assetId, InventoryOwnershipTransferDto transfer, CancellationToken ct = default);
    Task AssignOrganizationAsync(Guid assetId, InventoryOrganizationAssignmentDto assignment, CancellationToken ct = default);
    Task ChangeAssetLocationAsync(Guid assetId, InventoryAssetLocationChangeDto change, CancellationToken ct = default);
    Task RetireAssetAsync(Guid assetId, InventoryAssetRetirementDto retirement, CancellationToken ct = default);
    Task AddAssetIdentifierAsync(Guid assetId, InventoryIdentifierCreateDto identifier, CancellationToken ct = default);
    /// <summary>
    /// Replace and remove address an identifier by its own id, not by the asset id that
    /// AddAssetIdentifierAsync takes.
    /// </summary>
    Task ReplaceIdentifierAsync(Guid identifierId, InventoryIdentifierReplaceDto replacement, CancellationToken ct = default);
    Task RemoveIdentifierAsync(Guid identifierId, CancellationToken ct = default);

    // v0.6 metadata records endpoints.
    Task<InventoryAssetMetadataDto> GetAssetMetadataAsync(Guid assetId, CancellationToken ct = default)
        => throw new NotSupportedException();
    /// <summary>
    /// Like GetAssetMetadataAsync, this member has a default body that throws
    /// NotSupportedException, so implementations that do not override it still compile and callers
    /// get that exception. A record is addressed by asset, section key and its index within the
    /// section.
    /// </summary>
    Task<InventoryMetadataSectionDto> SaveAssetMetadataAsync(
        Guid assetId,
        string sectionKey,
        int recordIndex,
        InventoryMetadataRecordSaveDto record,
        CancellationToken ct = default)
        => throw new NotSupportedException();
}
