/*
 * Host-side contracts for the PIM workspace. A factory creates disposable sessions that expose a
 * view, a tree identity, a build count, navigation and an async refresh. Also declared are the
 * navigation targets, the window-open outcomes and a window service.
 */
using FireDB.PIM.Workspace;
using Microsoft.Maui.Controls;

namespace FireDB.PIM.Hosting;

public interface IPimWorkspaceFactory { IPimWorkspaceSession Create(); }
public interface IPimWorkspaceSession : IDisposable
{
    ContentView WorkspaceView { get; }
    Guid TreeInstanceId { get; }
    int FullTreeBuildCount { get; }
    void OpenDashboard();
    void Navigate(PimNavigationRequest request);
    Task RefreshCurrentAsync();
}

public enum PimNavigationTarget { Dashboard, Articles, Article, Assets, Asset, Stocks, Stock, Locations, Search, ProcurementDashboard, ProcurementSearch, ProcurementList, ProcurementDetail }

/// <summary>
/// Open attempts report one of four outcomes; the two Denied values separate missing authentication
/// from missing access.
/// </summary>
public enum PimWindowOpenResult { Opened, Activated, DeniedUnauthenticated, DeniedAccess }

public interface IPimWindowService
{
    bool IsOpen { get; }
    Task<PimWindowOpenResult> OpenOrActivateAsync(PimNavigationRequest? request = null);
    Task CloseAsync();
}

/// <summary>
/// Yes/no permission check for one action on one procurement resource kind.
/// </summary>
public interface IProcurementUiAuthorization
{
    bool CanExecute(string resourceKind, string action);
}
