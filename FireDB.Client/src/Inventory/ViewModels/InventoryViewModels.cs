/*
 * View models for the inventory screens load data through an IInventoryClientFacade and expose the
 * results as properties that raise PropertyChanged. Each public LoadAsync passes its work to the
 * base class's RunAsync, which sets the busy and error state. Loads that need several results
 * start all their requests first and await them together, so the requests run concurrently.
 * Properties are assigned only after every request has succeeded, so a failed load leaves the
 * earlier values in place.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using FireDB.Client.Inventory.Errors;
using FireDB.Client.Inventory.Repositories;
using FireDB.Shared.DTOs.Inventory;

namespace FireDB.Client.Inventory.ViewModels;

/// <summary>
/// Shared busy and error state. Setters are private, so only RunAsync changes them, and Set raises
/// change notifications only for real changes.
/// </summary>
public abstract class InventoryViewModelBase : INotifyPropertyChanged
{
    private bool isBusy;
    private InventoryClientError? error;
    public bool IsBusy { get => isBusy; private set => Set(ref isBusy, value); }
    public InventoryClientError? Error { get => error; private set => Set(ref error, value); }
    public bool HasError => Error is not null;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// If a run is already in progress, the call returns at once and the operation is not started.
    /// Otherwise the previous error is cleared before the new run. HasError is computed, so its
    /// notification is raised by hand each time Error changes. Only InventoryClientException
    /// becomes Error; any other exception reaches the caller through the returned task. The finally
    /// block resets IsBusy in either case. Because of ConfigureAwait(false), code after the await,
    /// including these notifications, may run on a thread other than the caller's.
    /// </summary>
    protected async Task RunAsync(Func<Task> operation)
    {
        if (IsBusy) { return; }
        IsBusy = true; Error = null; OnPropertyChanged(nameof(HasError));
        try { await operation().ConfigureAwait(false); }
        catch (InventoryClientException exception) { Error = exception.Error; OnPropertyChanged(nameof(HasError)); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Returns false and raises nothing when the value is equal by
    /// EqualityComparer&lt;T&gt;.Default. For a list without its own Equals, that means the same
    /// instance. When called from a property setter, the name defaults to that property's name.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) { return false; }
        field = value; OnPropertyChanged(name); return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

public sealed class InventoryDashboardViewModel : InventoryViewModelBase
{
    private readonly IInventoryClientFacade facade;
    private int articleCount;
    private int assetCount;
    private int stockPositionCount;
    private IReadOnlyList<InventoryCategoryTreeNodeDto> categories;

    public InventoryDashboardViewModel(IInventoryClientFacade facade)
    {
        this.facade = facade;
        categories = [];
    }

    public int ArticleCount { get => articleCount; private set => Set(ref articleCount, value); }
    public int AssetCount { get => assetCount; private set => Set(ref assetCount, value); }
    public int StockPositionCount { get => stockPositionCount; private set => Set(ref stockPositionCount, value); }
    public IReadOnlyList<InventoryCategoryTreeNodeDto> Categories { get => categories; private set => Set(ref categories, value); }

    /// <summary>
    /// Only the Total of each page result is read; the page items are ignored. If any of the four
    /// requests fails, Task.WhenAll throws, and none of the four properties is updated.
    /// </summary>
    public Task LoadAsync(CancellationToken ct = default) => RunAsync(async () =>
    {
        Task<InventoryPageDto<InventoryArticleSummaryDto>> articles = facade.Articles.GetAsync(new InventoryArticleQuery(null, null, null, null, "name", "asc", 0, 1), ct);
        Task<InventoryPageDto<InventoryAssetSummaryDto>> assets = facade.Assets.GetAsync(new InventoryAssetQuery(null, null, null, null, null, null, null, "inventoryNumber", "asc", 0, 1), ct);
        Task<InventoryPageDto<InventoryStockSummaryDto>> stock = facade.Stock.GetAsync(new InventoryStockQuery(null, null, null, "name", "asc", 0, 1), ct);
        Task<IReadOnlyList<InventoryCategoryTreeNodeDto>> categoryTree = facade.Articles.GetCategoryTreeAsync(ct);
        await Task.WhenAll(articles, assets, stock, categoryTree).ConfigureAwait(false);
        // Reading Result is non-blocking here because WhenAll has already finished every task.
        ArticleCount = articles.Result.Total; AssetCount = assets.Result.Total;
        StockPositionCount = stock.Result.Total; Categories = categoryTree.Result;
    });
}

public sealed class ArticleListViewModel : InventoryViewModelBase
{
    private readonly IInventoryClientFacade facade;
    private InventoryPageDto<InventoryArticleSummaryDto> page;
    private IReadOnlyList<InventoryCategoryTreeNodeDto> categories;

    public ArticleListViewModel(IInventoryClientFacade facade)
    {
        this.facade = facade; categories = [];
    }

    public InventoryPageDto<InventoryArticleSummaryDto> Page { get => page; private set => Set(ref page, value); }
    public IReadOnlyList<InventoryCategoryTreeNodeDto> Categories { get => categories; private set => Set(ref categories, value); }

    /// <summary>
    /// The page and the category tree are requested together. Page stays null until the first
    /// successful load.
    /// </summary>
    public Task LoadAsync(InventoryArticleQuery query, CancellationToken ct = default) => RunAsync(async () =>
    {
        Task<InventoryPageDto<InventoryArticleSummaryDto>> pageTask = facade.Articles.GetAsync(query, ct);
        Task<IReadOnlyList<InventoryCategoryTreeNodeDto>> categoryTask = facade.Articles.GetCategoryTreeAsync(ct);
        await Task.WhenAll(pageTask, categoryTask).ConfigureAwait(false);
        Page = pageTask.Result;
        Categories = categoryTask.Result;
    });
}

public sealed class ArticleDetailViewModel : InventoryViewModelBase
{
    private readonly IInventoryClientFacade facade;
    private InventoryArticleDetailDto? article;

    public ArticleDetailViewModel(IInventoryClientFacade facade) => this.facade = facade;
    public InventoryArticleDetailDto? Article { get => article; private set => Set(ref article, value); }

    /// <summary>
    /// If the lookup throws InventoryClientException, Article keeps its previous value and Error is
    /// set.
    /// </summary>
    public Task LoadAsync(Guid id, CancellationToken ct = default) => RunAsync(async () =>
    {
        Article = await facade.Articles.GetByIdAsync(id, ct).ConfigureAwait(false);
    });
}

public sealed class AssetListViewModel : InventoryViewModelBase
{
    private readonly IInventoryClientFacade facade;
    private InventoryPageDto<InventoryAssetSummaryDto> page;
    private bool canCreate;
    private IReadOnlyList<InventoryCategoryTreeNodeDto> categories;

    public AssetListViewModel(IInventoryClientFacade facade)
    {
        this.facade = facade; categories = [];
    }

    public InventoryPageDto<InventoryAssetSummaryDto> Page { get => page; private set => Set(ref page, value); }
    public bool CanCreate { get => canCreate; private set => Set(ref canCreate, value); }
    public IReadOnlyList<InventoryCategoryTreeNodeDto> Categories { get => categories; private set => Set(ref categories, value); }

    /// <summary>
    /// CanCreate is taken from the creation context, which is fetched with the page. Categories
    /// come from the article facade, not the asset facade.
    /// </summary>
    public Task LoadAsync(InventoryAssetQuery query, CancellationToken ct = default) => RunAsync(async () =>
    {
        Task<InventoryPageDto<InventoryAssetSummaryDto>> pageTask = facade.Assets.GetAsync(query, ct);
        Task<InventoryAssetCreationContextDto> contextTask = facade.Assets.GetCreationContextAsync(ct);
        Task<IReadOnlyList<InventoryCategoryTreeNodeDto>> categoryTask = facade.Articles.GetCategoryTreeAsync(ct);
        await Task.WhenAll(pageTask, contextTask, categoryTask).ConfigureAwait(false);
        Page = pageTask.Result;
        CanCreate = contextTask.Result.CanCreate;
        Categories = categoryTask.Result;
    });
}
