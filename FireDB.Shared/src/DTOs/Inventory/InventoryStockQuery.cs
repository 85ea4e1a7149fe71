/*
 * Stock query filters, all optional, with defaults: sort by name ascending, first 50 rows.
 */
namespace FireDB.Shared.DTOs.Inventory;

public sealed record InventoryStockQuery(
    string? Search = null,
    Guid? ArticleId = null,
    Guid? CategoryId = null,
    string SortBy = "name",
    string Direction = "asc",
    int Offset = 0,
    int Limit = 50);
