/*
 * Navigation contract: a route table mapping names to types, the workspace layout, and one open
 * method per screen. Some of these take an ID, a resource kind or a mode.
 */
using Microsoft.Maui.Controls;
using FireDB.PIM.Workspace;

namespace FireDB.PIM.Navigation;

public interface IPimNavigationService
{
    IReadOnlyDictionary<string, Type> Routes { get; }
    InventoryWorkspaceLayout Workspace { get; }
    void OpenDashboard();
    void OpenArticles();
    void OpenArticle(Guid articleId);
    void OpenAssets();
    void OpenAsset(Guid assetId);
    void OpenAssetCreate();
    void OpenStock();
    void OpenStock(Guid stockId);
    void OpenLocations();
    void OpenSearch();
    void OpenProcurementDashboard();
    void OpenProcurementSearch();
    void OpenProcurementList(string resourceKind);
    /// <summary>
    /// Action is optional and may be null when only the detail should be shown.
    /// </summary>
    void OpenProcurementDetail(string resourceKind, Guid resourceId, string? action = null);
    void OpenTemplates(string mode);
}
