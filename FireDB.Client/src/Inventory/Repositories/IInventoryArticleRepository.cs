/*
 * Article reads: paged summaries filtered by an InventoryArticleQuery, one article's detail by
 * Guid (possibly null), and the category tree.
 */
using FireDB.Shared.DTOs.Inventory;

namespace FireDB.Client.Inventory.Repositories;

public interface IInventoryArticleRepository
{
    Task<InventoryPageDto<InventoryArticleSummaryDto>> GetAsync(InventoryArticleQuery query, CancellationToken ct = default);
    Task<InventoryArticleDetailDto?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<InventoryCategoryTreeNodeDto>> GetCategoryTreeAsync(CancellationToken ct = default);
}
