/*
 * Location reads: a page found by optional search text with offset and limit, or the whole
 * hierarchy as tree nodes.
 */
using FireDB.Shared.DTOs.Inventory;

namespace FireDB.Client.Inventory.Repositories;

public interface IInventoryLocationRepository
{
    Task<InventoryPageDto<InventoryLocationDto>> GetAsync(string? search, int offset, int limit, CancellationToken ct = default);
    Task<IReadOnlyList<InventoryLocationTreeNodeDto>> GetTreeAsync(CancellationToken ct = default);
}
