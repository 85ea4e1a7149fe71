/*
 * Defines three inventory screens on top of InventoryViewBase: a paged article list, an article
 * detail page and a paged asset list. Each screen overrides LoadAsync to ask its view model for
 * data, IsEmpty to report an empty result, and Render to rebuild Body from the view model's
 * current state. The two list screens keep offset and categoryId themselves. Their event handlers
 * change that state and then await ReloadAsync, and they reset offset to 0 whenever the query
 * changes. Clicking a table row goes through IPimNavigationService to the matching article or
 * asset. The detail screen needs SetArticleId before it loads.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using FireDB.Client.Inventory.ViewModels;
using FireDB.PIM.Controls;
using FireDB.PIM.Navigation;
using FireDB.Shared.DTOs.Inventory;
using Button = Microsoft.Maui.Controls.Button;
using Entry = Microsoft.Maui.Controls.Entry;

namespace FireDB.PIM.Views;

/// <summary>Inventarverwaltung Teil 2: Artikelliste.</summary>
public sealed class InventoryArticleListView : InventoryViewBase<ArticleListViewModel>
{
    private readonly Entry search;
    /// <summary>
    /// Index of the first item requested. It moves in steps of the page size 50 and goes back to 0
    /// on every new query, so a narrower result never starts past its end.
    /// </summary>
    private int offset;
    /// <summary>
    /// Null means no category filter. It is set only by the category tree callback in Render.
    /// </summary>
    private Guid? categoryId;
    public InventoryArticleListView(ArticleListViewModel vm, IPimNavigationService nav)
        : base(vm, nav, "Artikel")
    {
        search = new Entry { Placeholder = "Artikel oder Kategorie suchen", MinimumHeightRequest = 44, BackgroundColor = Colors.White };
        search.Style = InventoryVisual.Resource<Style>("PimSearchEntry");
        search.Completed += async (_, _) => { offset = 0; await ReloadAsync(); };
        var apply = InventoryVisual.HeaderAction("Artikel auswählen");
        apply.Clicked += async (_, _) => { offset = 0; await ReloadAsync(); };
        Workspace.SetHeader(new InventoryManagementHeader(
            "Kein Artikel ausgewählt",
            "Artikelverwaltung",
            search,
            apply,
            RefreshAction("Aktualisieren")));
    }
    /// <summary>
    /// Requests 50 articles from offset, sorted by name ascending, filtered by the raw search text
    /// and the selected category.
    /// </summary>
    protected override Task LoadAsync(CancellationToken ct) => ViewModel.LoadAsync(new(search.Text, categoryId, SortBy: "name", Direction: "asc", Offset: offset, Limit: 50), ct);
    /// <summary>
    /// True only when a page has loaded with zero items. A null Page or a null Items list does not
    /// count as empty.
    /// </summary>
    protected override bool IsEmpty() => ViewModel.Page?.Items is { Count: 0 };
    protected override void Render()
    {
        // The tree is rebuilt on every render with the current selection. Picking a node stores
        // it, returns to the first page and reloads.
        ShowCategoryTree("Artikel", ViewModel.Categories, categoryId, async selected => { categoryId = selected; offset = 0; await ReloadAsync(); });
        InventoryVisual.Clear(Body);
        // Five headers match five widths: two fixed columns of 130 and 90, a fixed 130 for asset
        // mode, and the remaining width split 2 to 1.5 between name and category.
        var table = new InventoryDataTable(new[] { "Artikelnummer", "Bezeichnung", "Kategorie", "Bestandsart", "Status" }, new GridLength(130), new GridLength(2, GridUnitType.Star), new GridLength(1.5, GridUnitType.Star), new GridLength(130), new GridLength(90));
        // With no page loaded, only the headers appear. Each row captures its own article id for
        // navigation.
        foreach (var item in ViewModel.Page?.Items ?? Array.Empty<InventoryArticleSummaryDto>())
            table.AddRow(new[] { item.ArticleNumber, item.Name, item.CategoryName, item.AssetMode, item.Archived ? "Archiviert" : "Aktiv" }, () => Navigation.OpenArticle(item.ArticleId));
        Body.Add(table);
        // A missing page counts as total 0, which disables the forward button.
        AddPager(ViewModel.Page?.Total ?? 0);
    }
    private void AddPager(int total)
    {
        var p = new HorizontalStackLayout { Spacing = 8 };
        var back = new Button { Text = "Zurück", IsEnabled = offset > 0 };
        // For example, offset 50 and total 120 gives 100 < 120, so the button is enabled. At
        // offset 100, 150 < 120 is false and it is disabled.
        var next = new Button { Text = "Weiter", IsEnabled = offset + 50 < total };
        // The clamp keeps offset from going below 0, even if it is not a multiple of 50.
        back.Clicked += async (_, _) => { offset = Math.Max(0, offset - 50); await ReloadAsync(); };
        next.Clicked += async (_, _) => { offset += 50; await ReloadAsync(); };
        p.Add(back); p.Add(next); Body.Add(p);
    }
}
/// <summary>Inventarverwaltung Teil 3: Artikeldetails.</summary>
public sealed class InventoryArticleDetailView : InventoryViewBase<ArticleDetailViewModel>
{
    private Guid id;
    public InventoryArticleDetailView(ArticleDetailViewModel vm, IPimNavigationService nav) : base(vm, nav, "Artikeldetails") { }
    /// <summary>
    /// Must be called before loading. Otherwise the id stays Guid.Empty.
    /// </summary>
    public void SetArticleId(Guid articleId) => id = articleId;
    protected override Task LoadAsync(CancellationToken ct) => ViewModel.LoadAsync(id, ct);
    /// <summary>
    /// A loaded error counts as not empty, so the error case is not treated as an empty result.
    /// </summary>
    protected override bool IsEmpty() => ViewModel.Article is null && ViewModel.Error is null;
    protected override void Render()
    {
        InventoryVisual.Clear(Body);
        var a = ViewModel.Article;
        // Body stays cleared, and the header is left unchanged, when no article is loaded.
        if (a is null) return;
        // The tree gets no nodes, only the article's category as its selection. Any selection
        // leads back to the article list.
        ShowCategoryTree("Artikel", Array.Empty<InventoryCategoryTreeNodeDto>(), a.CategoryId, _ => Navigation.OpenArticles());
        // The header is replaced on each render. It shows the article name, its number and
        // category, and no search field.
        Workspace.SetHeader(new InventoryManagementHeader(
            a.Name,
            $"{a.ArticleNumber} · {a.CategoryName}",
            null,
            RefreshAction("Aktualisieren")));
        var stack = Body;
        var info = new VerticalStackLayout
        {
            Children =
            {
                Text(a.Name,true),
                Text($"Nr. {a.ArticleNumber} | {a.CategoryName} | {a.AssetMode}"),
                Text($"Hersteller: {a.Manufacturer ?? "-"} | Modell: {a.Model ?? "-"} | Variante: {a.Variant ?? "-"}"),
                Text($"Assets: {a.AssetCount} | Stockpositionen: {a.StockPositionCount} | Bestand: {a.TotalStockQuantity} {a.Unit}")
            }
        };
        // Identifiers and, below, metadata entries are appended to Body in the order the article
        // provides them.
        stack.Add(Card(info)); Body.Add(Text("Aktive Identifier",true)); foreach (var i in a.Identifiers) Body.Add(Text($"{i.IdentifierType}: {i.Value}"));
        Body.Add(Text("Metadaten", true)); foreach (var m in a.Metadata) { var metaStack = Body; metaStack.Add(Text($"{m.Key}: {m.Value}")); }
    }
}
/// <summary>Inventarverwaltung Teil 4: Assetliste.</summary>
public sealed class InventoryAssetListView : InventoryViewBase<AssetListViewModel>
{
    private readonly Entry search;
    private readonly Picker status;
    private readonly Picker sort;
    private readonly Button createButton;
    private int offset;
    private Guid? categoryId;
    public InventoryAssetListView(AssetListViewModel vm, IPimNavigationService nav) : base(vm, nav, "Inventar")
    {
        search = new Entry { Placeholder = "Inventarnummer, Barcode, Seriennummer, RFID, Artikel oder Kategorie", MinimumHeightRequest = 44, BackgroundColor = Colors.White };
        // Every entry after "Alle" is sent as the status filter exactly as written.
        status = new Picker { Title = "Status", ItemsSource = new[] { "Alle", "Available", "Assigned", "InUse", "Maintenance", "Repair", "Retired" }, SelectedIndex = 0, BackgroundColor = Colors.White };
        sort = new Picker { Title = "Sortierung", ItemsSource = new[] { "Inventarnummer", "Artikel", "Status", "Aktualisiert" }, SelectedIndex = 0, BackgroundColor = Colors.White };
        createButton = InventoryVisual.HeaderAction("Neues Asset");
        search.Style = InventoryVisual.Resource<Style>("PimSearchEntry");
        search.Completed += async (_, _) => { offset = 0; await ReloadAsync(); };
        // Changing status or sort starts again at the first page.
        status.SelectedIndexChanged += async (_, _) => { offset = 0; await ReloadAsync(); };
        sort.SelectedIndexChanged += async (_, _) => { offset = 0; await ReloadAsync(); };
        var go = InventoryVisual.HeaderAction("Asset auswählen");
        go.Clicked += async (_, _) => { offset = 0; await ReloadAsync(); };
        // Opens the create page directly, without reloading this list.
        createButton.Clicked += (_, _) => Navigation.OpenAssetCreate();
        Workspace.SetHeader(new InventoryManagementHeader(
            "Kein Asset ausgewählt",
            "Assetverwaltung",
            search,
            go,
            createButton,
            RefreshAction("Aktualisieren")));
    }
    /// <summary>
    /// Status index 0 ("Alle") sends no status filter. Any other index sends the picker text as the
    /// status. Sort index 2 ("Status") sends "status", index 3 ("Aktualisiert") "updatedAt", and
    /// index 0 falls back to "inventoryNumber". Index 1 ("Artikel") sends "name".
    /// </summary>
    protected override Task LoadAsync(CancellationToken ct) => ViewModel.LoadAsync(new(search.Text, categoryId, status.SelectedIndex > 0 ? status.SelectedItem?.ToString() : null, SortBy: sort.SelectedIndex switch { 1 => "name", 2 => "status", 3 => "updatedAt", _ => "inventoryNumber" }, Direction: "asc", Offset: offset, Limit: 50), ct);
    protected override bool IsEmpty() => ViewModel.Page?.Items is { Count: 0 };
    protected override void Render()
    {
        ShowCategoryTree("Assets", ViewModel.Categories, categoryId, async selected => { categoryId = selected; offset = 0; await ReloadAsync(); });
        InventoryVisual.Clear(Body);
        // The create action is shown or hidden again on each render, according to the view model's
        // CanCreate.
        createButton.IsVisible = ViewModel.CanCreate;
        var filters = new Grid { ColumnDefinitions = new() { new(GridLength.Star), new(GridLength.Star) }, ColumnSpacing = 8 };
        // The same two picker instances are placed again on every render, each passed through
        // InventoryVisual.Detach first, so their selections persist across reloads.
        filters.Add(InventoryVisual.Detach(status));
        filters.Add(InventoryVisual.Detach(sort), 1);
        Body.Add(filters);
        var table = new InventoryDataTable(new[] { "Inventarnummer", "Artikel", "Kategorie", "Status", "Eigentümer", "Ortswehr", "Standort" }, new GridLength(145), new GridLength(1.7, GridUnitType.Star), new GridLength(1.3, GridUnitType.Star), new GridLength(105), new GridLength(1.3, GridUnitType.Star), new GridLength(1.1, GridUnitType.Star), new GridLength(1.2, GridUnitType.Star));
        // Location and Ortswehr fall back to a dash when null. Other fields are shown as they are.
        foreach (var item in ViewModel.Page?.Items ?? Array.Empty<InventoryAssetSummaryDto>())
            table.AddRow(new[] { item.InventoryNumber, item.ArticleName, item.CategoryName, item.Status, item.OwnerName, item.OrtswehrName ?? "–", item.LocationName ?? "–" }, () => Navigation.OpenAsset(item.AssetId));
        Body.Add(table);
        // Uses the same paging rule as the article list: page size 50, and a missing page counts
        // as total 0.
        AddPager(ViewModel.Page?.Total ?? 0);
    }
    private void AddPager(int total)
    {
        var p = new HorizontalStackLayout { Spacing = 8 };
        var back = new Button { Text = "Zurück", IsEnabled = offset > 0 };
        // The button is enabled only while another page of 50 remains below total.
        var next = new Button { Text = "Weiter", IsEnabled = offset + 50 < total };
        back.Clicked += async (_, _) => { offset = Math.Max(0, offset - 50); await ReloadAsync(); };
        next.Clicked += async (_, _) => { offset += 50; await ReloadAsync(); };
        p.Add(back); p.Add(next); Body.Add(p);
    }
}
