/*
 * Carries one page of items together with total count, offset and limit.
 */
namespace FireDB.Shared.DTOs.Inventory;

public sealed record InventoryPageDto<T>(
    IReadOnlyList<T> Items,
    int Total,
    int Offset,
    int Limit);
