/*
 * Immutable record holding a single flag for whether stock can be managed.
 */
namespace FireDB.Shared.DTOs.Inventory;

public sealed record InventoryStockContextDto(bool CanManageStock);
