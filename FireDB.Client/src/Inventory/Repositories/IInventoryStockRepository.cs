/*
 * Stock access: paged summaries by query, one stock by Guid (possibly null), its timeline paged by
 * offset and limit (default 0 and 25), and shared context. The write calls return no value:
 * receive and issue take a movement and adjust takes an adjustment, each for the given stock.
 */
using FireDB.Shared.DTOs.Inventory;

namespace FireDB.Client.Inventory.Repositories;

public interface IInventoryStockRepository
{
    Task<InventoryPageDto<InventoryStockSummaryDto>> GetAsync(InventoryStockQuery query, CancellationToken ct = default);
    Task<InventoryStockSummaryDto?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<InventoryTimelinePageDto> GetTimelineAsync(Guid id, int offset = 0, int limit = 25, CancellationToken ct = default);
    Task<InventoryStockContextDto> GetContextAsync(CancellationToken ct = default);
    Task ReceiveAsync(Guid id, InventoryStockMovementDto movement, CancellationToken ct = default);
    Task IssueAsync(Guid id, InventoryStockMovementDto movement, CancellationToken ct = default);
    Task AdjustAsync(Guid id, InventoryStockAdjustmentDto adjustment, CancellationToken ct = default);
}
