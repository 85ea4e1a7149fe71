/*
 * Free-text inventory search, with the limit defaulting to 25.
 */
using FireDB.Shared.DTOs.Inventory;

namespace FireDB.Client.Inventory.Repositories;

public interface IInventorySearchRepository
{
    Task<InventorySearchResultDto> SearchAsync(string query, int limit = 25, CancellationToken ct = default);
}
