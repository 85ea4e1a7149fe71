/*
 * Builds PIM workspace sessions that turn navigation requests into views shown inside one shared
 * workspace layout. PimWorkspaceFactory makes a new PimNavigationService on each Create call. The
 * service builds each view through ActivatorUtilities, passing itself as an extra argument. It
 * tells the layout which tree entry to select, then swaps the view in. Only the current view is
 * tracked: showing another cancels the previous view's pending operations, and a view that is an
 * InventoryViewLifecycle gets exactly one refresh once it is loaded. Dispose is one-way, and
 * afterwards Navigate and every view switch throw ObjectDisposedException.
 */
using FireDB.PIM.Hosting;
using FireDB.PIM.Tasks;
using FireDB.PIM.Views;
using FireDB.PIM.Workspace;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace FireDB.PIM.Navigation;
public sealed class PimWorkspaceFactory(IServiceProvider services) : IPimWorkspaceFactory
{
    public IPimWorkspaceSession Create() => new PimNavigationService(services);
}

internal sealed class PimNavigationService : IPimNavigationService, IPimWorkspaceSession
{
    /// <summary>
    /// Maps route templates to view types; the stock list and single-stock routes share
    /// InventoryStockView, which OpenStock(Guid) configures through SetStockId.
    /// </summary>
    public IReadOnlyDictionary<string, Type> Routes { get; } = new Dictionary<string, Type>
    {
        ["inventory"] = typeof(InventoryDashboardView),
        ["inventory/articles"] = typeof(InventoryArticleListView),
        ["inventory/articles/{articleId}"] = typeof(InventoryArticleDetailView),
        ["inventory/assets"] = typeof(InventoryAssetListView),
        ["inventory/assets/{assetId}"] = typeof(InventoryAssetDetailView),
        ["inventory/assets/create"] = typeof(InventoryAssetCreateView),
        ["inventory/stocks"] = typeof(InventoryStockView),
        ["inventory/stocks/{stockId}"] = typeof(InventoryStockView),
        ["inventory/locations"] = typeof(InventoryLocationTreeView),
        ["inventory/search"] = typeof(InventorySearchView)
    };

    private readonly IServiceProvider services;
    /// <summary>
    /// The last shown view if it takes part in the refresh and cancel lifecycle; null when the
    /// shown view does not, or after Dispose.
    /// </summary>
    private InventoryViewLifecycle? currentView;
    private bool disposed;

    public PimNavigationService(IServiceProvider services)
    {
        this.services = services;
        // GetService yields null when no PlatformUserTaskController is registered, and the layout
        // is given that null.
        Workspace = new InventoryWorkspaceLayout(this, services.GetService<PlatformUserTaskController>());
        WorkspaceView = new ContentView { Content = Workspace };
    }

    public InventoryWorkspaceLayout Workspace { get; }
    public ContentView WorkspaceView { get; }
    public Guid TreeInstanceId => Workspace.TreeInstanceId;
    public int FullTreeBuildCount => Workspace.FullTreeBuildCount;

    public void OpenDashboard() { Workspace.SelectDashboard(); Show<InventoryDashboardView>(); }
    public void OpenArticles() => Show<InventoryArticleListView>();

    public void OpenArticle(Guid id)
    {
        // The ID is set before Show, so it is already in place when Show starts the view's first
        // refresh.
        var view = Get<InventoryArticleDetailView>();
        view.SetArticleId(id);
        Show(view);
    }

    public void OpenAssets() => Show<InventoryAssetListView>();

    public void OpenAsset(Guid id)
    {
        var view = Get<InventoryAssetDetailView>();
        view.SetAssetId(id);
        Show(view);
    }

    public void OpenAssetCreate() => Show<InventoryAssetCreateView>();
    public void OpenStock() => Show<InventoryStockView>();

    public void OpenStock(Guid id)
    {
        var view = Get<InventoryStockView>();
        view.SetStockId(id);
        Show(view);
    }

    public void OpenLocations() => Show<InventoryLocationTreeView>();
    public void OpenSearch() => Show<InventorySearchView>();
    public void OpenProcurementDashboard()
    {
        Workspace.SelectProcurement("dashboard");
        Show<ProcurementDashboardView>();
    }

    public void OpenProcurementSearch()
    {
        Workspace.SelectProcurement("search");
        Show<ProcurementSearchView>();
    }

    public void OpenProcurementList(string resourceKind)
    {
        Workspace.SelectProcurement(resourceKind);
        // The resource kind is passed as an extra constructor argument after this session.
        Show(ActivatorUtilities.CreateInstance<ProcurementResourceListView>(services, this, resourceKind));
    }

    public void OpenProcurementDetail(string resourceKind, Guid resourceId, string? action = null)
    {
        Workspace.SelectProcurement(resourceKind);
        // Bids have their own detail view; every other kind shares the generic detail view, which
        // gets an empty string when no action was given.
        ContentView view = resourceKind == "bids"
            ? ActivatorUtilities.CreateInstance<ProcurementBidDetailView>(services, this, resourceId)
            : ActivatorUtilities.CreateInstance<ProcurementResourceDetailView>(
                services, this, resourceKind, resourceId, action ?? string.Empty);
        Show(view);
    }

    public void OpenTemplates(string mode)
    {
        // Template screens use a prefixed tree key, e.g. mode "edit" selects "templates:edit".
        Workspace.SelectProcurement("templates:" + mode);
        Show(ActivatorUtilities.CreateInstance<ProcurementTemplateView>(services, this, mode));
    }

    public void Navigate(PimNavigationRequest request)
    {
        // Checked up front so a disposed session throws before any Open method touches the
        // released workspace.
        ObjectDisposedException.ThrowIf(disposed, this);
        switch (request.Target)
        {
            case PimNavigationTarget.Dashboard: OpenDashboard(); return;
            case PimNavigationTarget.Articles: OpenArticles(); return;
            // RequiredId throws ArgumentException for a missing ID before any view is created.
            case PimNavigationTarget.Article: OpenArticle(RequiredId(request)); return;
            case PimNavigationTarget.Assets: OpenAssets(); return;
            case PimNavigationTarget.Asset: OpenAsset(RequiredId(request)); return;
            case PimNavigationTarget.Stocks: OpenStock(); return;
            case PimNavigationTarget.Stock: OpenStock(RequiredId(request)); return;
            case PimNavigationTarget.Locations: OpenLocations(); return;
            case PimNavigationTarget.Search: OpenSearch(); return;
            case PimNavigationTarget.ProcurementDashboard: OpenProcurementDashboard(); return;
            case PimNavigationTarget.ProcurementSearch: OpenProcurementSearch(); return;
            case PimNavigationTarget.ProcurementList: OpenProcurementList(RequiredKind(request)); return;
            case PimNavigationTarget.ProcurementDetail:
                OpenProcurementDetail(RequiredKind(request), RequiredId(request), request.Action); return;
            // Reached for enum values without a case above.
            default: throw new ArgumentOutOfRangeException(nameof(request));
        }
    }

    /// <summary>
    /// Completes at once when no lifecycle view is shown.
    /// </summary>
    public Task RefreshCurrentAsync() => currentView?.RefreshAsync() ?? Task.CompletedTask;

    public void Dispose()
    {
        // A repeated Dispose returns here without touching the released workspace again.
        if (disposed) return;

        disposed = true;
        // Pending work is cancelled before the layout is released and the content is detached.
        currentView?.CancelPendingOperations();
        currentView = null;
        Workspace.Release();
        WorkspaceView.Content = null;
    }

    /// <summary>
    /// Each call creates a new view; the container resolves constructor parameters, and this
    /// session is offered as an extra argument.
    /// </summary>
    private T Get<T>() where T : ContentView
        => ActivatorUtilities.CreateInstance<T>(services, this);

    private void Show<T>() where T : ContentView => Show(Get<T>());

    private void Show(ContentView view)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        // The outgoing view's work is cancelled first, so its late results cannot land after the
        // switch.
        currentView?.CancelPendingOperations();
        currentView = view as InventoryViewLifecycle;
        // The Loaded handler is attached before SetContent, so a load raised while the content is
        // being set still triggers the refresh.
        var startRefresh = currentView is { } lifecycle
            ? RegisterInitialRefresh(view, lifecycle)
            : null;
        Workspace.SetContent(view);
        // An already loaded view may not raise Loaded again, so the refresh is started here; the
        // started flag keeps it to one refresh either way.
        if (view.IsLoaded) startRefresh?.Invoke();
    }

    private static Action? RegisterInitialRefresh(
        ContentView view,
        InventoryViewLifecycle lifecycle)
    {
        // Stays 0 until a refresh starts; Interlocked.Exchange lets only the first of the Loaded
        // event and the direct call proceed.
        var started = 0;
        EventHandler? loaded = null;

        loaded = (_, _) =>
        {
            if (Interlocked.Exchange(ref started, 1) != 0) return;

            // Unsubscribing stops later reloads of the same view from refreshing it again.
            if (loaded is not null) view.Loaded -= loaded;
            // The task is discarded; only cancellation is absorbed inside it.
            _ = RefreshAfterNavigationAsync(lifecycle);
        };

        view.Loaded += loaded;
        return () => loaded(view, EventArgs.Empty);
    }

    private static async Task RefreshAfterNavigationAsync(InventoryViewLifecycle lifecycle)
    {
        // Cancellation happens when the user navigates away, because Show cancels the previous
        // view's pending operations.
        try { await lifecycle.RefreshAsync(); }
        catch (OperationCanceledException)
        {
        }
    }

    private static Guid RequiredId(PimNavigationRequest request)
        => request.ResourceId ?? throw new ArgumentException(
            $"Navigation target {request.Target} requires a resource ID.", nameof(request));

    /// <summary>
    /// Null, empty or whitespace kinds are rejected.
    /// </summary>
    private static string RequiredKind(PimNavigationRequest request)
        => string.IsNullOrWhiteSpace(request.ResourceKind)
           ? throw new ArgumentException(
               $"Navigation target {request.Target} requires a resource kind.",
               nameof(request))
           : request.ResourceKind;
}
