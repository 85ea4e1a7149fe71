/*
 * Route strings for inventory screens and dialogs, all relative and starting with "inventory".
 * Brace segments such as {articleId}, {assetId} and {stockId} are placeholders for the matching
 * ID. Dialog routes sit under "inventory/dialogs/assets/{assetId}".
 */
namespace FireDB.Client.Inventory.Navigation;

public static class InventoryNavigationContract
{
    public const string Dashboard = "inventory";
    public const string Articles = "inventory/articles";
    public const string ArticleDetail = "inventory/articles/{articleId}";
    public const string Assets = "inventory/assets";
    public const string AssetDetail = "inventory/assets/{assetId}";
    public const string Stock = "inventory/stocks";
    public const string StockDetail = "inventory/stocks/{stockId}";
    public const string Locations = "inventory/locations";
    public const string Search = "inventory/search";
    public const string AssetCreate = "inventory/assets/create";
    public const string AssetMoveDialog = "inventory/dialogs/assets/{assetId}/move";
    public const string OwnershipDialog = "inventory/dialogs/assets/{assetId}/ownership";
    public const string HistoryFuture = "inventory/assets/{assetId}/history";
}
