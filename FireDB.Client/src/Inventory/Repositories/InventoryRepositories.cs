/*
 * Wraps IInventoryApiClient in three repositories that share the InventoryRepository base: stock
 * reads and movements, location lists and trees, and a combined search. Each method passes a
 * lambda calling the client to the inherited Execute, so every request goes through the same
 * wrapper. The search repository fans out three paged reads concurrently and merges their items.
 */
using FireDB.Client.Inventory.Api;
using FireDB.Shared.DTOs.Inventory;

namespace FireDB.Client.Inventory.Repositories
{
    /// <summary>Mengenbasierter Lagerbestand über HTTP.</summary>
    public sealed class InventoryStockRepository(IInventoryApiClient api)
        : InventoryRepository, IInventoryStockRepository
    {
        public Task<InventoryPageDto<InventoryStockSummaryDto>> GetAsync(InventoryStockQuery query, CancellationToken ct = default)
            => Execute(() => api.GetStocksAsync(query, ct));

        public Task<InventoryStockSummaryDto> GetByIdAsync(Guid id, CancellationToken ct = default)
            => Execute(() => api.GetStockAsync(id, ct));

        public Task<InventoryTimelinePageDto> GetTimelineAsync(Guid id, int offset = 0, int limit = 25, CancellationToken ct = default)
            => Execute(() => api.GetStockTimelineAsync(id, offset, limit, ct));

        public Task<InventoryStockContextDto> GetContextAsync(CancellationToken ct = default)
            => Execute(() => api.GetStockContextAsync(ct));

        /// <summary>
        /// Write lambdas return true so they have the same value-returning shape as the read
        /// lambdas. The bool is discarded because the method itself returns a plain Task.
        /// </summary>
        public Task ReceiveAsync(Guid id, InventoryStockMovementDto movement, CancellationToken ct = default)
            => Execute(async () => { await api.ReceiveStockAsync(id, movement, ct); return true; });

        public Task IssueAsync(Guid id, InventoryStockMovementDto movement, CancellationToken ct = default)
            => Execute(async () => { await api.IssueStockAsync(id, movement, ct); return true; });

        public Task AdjustAsync(Guid id, InventoryStockAdjustmentDto adjustment, CancellationToken ct = default)
            => Execute(async () => { await api.AdjustStockAsync(id, adjustment, ct); return true; });
    }

    /// <summary>Tenant-/Standortbezogene Inventarorte über HTTP.</summary>
    public sealed class InventoryLocationRepository(IInventoryApiClient api)
        : InventoryRepository, IInventoryLocationRepository
    {
        /// <summary>
        /// Unlike the client method, search, offset and limit have no defaults here, so callers
        /// always pass the paging values explicitly.
        /// </summary>
        public Task<InventoryPageDto<InventoryLocationDto>> GetAsync(string? search, int offset, int limit, CancellationToken ct = default)
            => Execute(() => api.GetLocationsAsync(search, offset, limit, ct));

        public Task<IReadOnlyList<InventoryLocationTreeNodeDto>> GetTreeAsync(CancellationToken ct = default)
            => Execute(() => api.GetLocationTreeAsync(ct));
    }

    /// <summary>Gemeinsame Suche über Inventargegenstände, Artikel und Bestände.</summary>
    public sealed class InventorySearchRepository(IInventoryApiClient api)
        : InventoryRepository, IInventorySearchRepository
    {
        public Task<InventorySearchResultDto> SearchAsync(string query, int limit = 25, CancellationToken ct = default)
            => Execute(async () =>
            {
                // Keeps the page size between 1 and 100 before it is sent. A limit of 0 becomes 1,
                // 250 becomes 100, and 25 stays 25.
                var pageSize = Math.Clamp(limit, 1, 100);
                // The three requests start here without being awaited, so they run concurrently.
                // Each asks for the first page of matches for the same text, with every other
                // filter left null.
                var assets = api.GetAssetsAsync(new InventoryAssetQuery(query, null, null, null, null, null, null, "inventoryNumber", "asc", 0, pageSize), ct);
                var articles = api.GetArticlesAsync(new InventoryArticleQuery(query, null, null, null, "name", "asc", 0, pageSize), ct);
                var stocks = api.GetStocksAsync(new InventoryStockQuery(query, null, null, "name", "asc", 0, pageSize), ct);
                // Awaiting WhenAll rethrows a failure from any of the three calls, so the search
                // yields all three lists or an exception. Once it completes, reading Result does
                // not block.
                await Task.WhenAll(assets, articles, stocks).ConfigureAwait(false);
                return new InventorySearchResultDto(assets.Result.Items, articles.Result.Items, stocks.Result.Items);
            });
    }
}
