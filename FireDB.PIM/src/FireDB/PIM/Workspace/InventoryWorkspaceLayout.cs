/*
 * Builds a two-column workspace: a fixed-height header across the top, a scrollable navigation
 * tree on the left, a swappable content area on the right, and a task flyout laid over the content
 * column. The constructor builds the whole tree once, and after that only the two inventory
 * category subtrees are rebuilt, when the category data's fingerprint changes. Selection,
 * expansion and scroll offset live in a PimNavigationTreeState, so they outlast those rebuilds,
 * and string keys map to the rows and labels that get highlighted. The task bell follows the
 * controller's Changed event. Release detaches that handler and empties every host and lookup.
 */
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using FireDB.PIM.Controls;
using FireDB.PIM.Navigation;
using FireDB.Shared.DTOs.Inventory;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Inventory = FireDB.PIM.Controls.InventoryVisual;

namespace FireDB.PIM.Workspace;

public sealed class InventoryWorkspaceLayout : Grid
{
    /// <summary>
    /// Keys of the "Assets" and "Artikelliste" rows; these are selected when a category section is
    /// shown or chosen without a specific category.
    /// </summary>
    private const string AssetsKey = "navigation:assets";
    private const string ArticlesKey = "navigation:articles";

    private readonly IPimNavigationService navigation;
    /// <summary>
    /// Holds the selected key, the expanded keys, the last scroll offset and the build counters;
    /// category rebuilds read from it and write to it rather than resetting it.
    /// </summary>
    private readonly PimNavigationTreeState state = new();
    private readonly ContentView headerHost = new();
    private readonly ContentView contentHost = new();
    /// <summary>
    /// Created here but placed on screen by the header, through SetHeader.
    /// </summary>
    private readonly ImageButton taskButton;
    private readonly global::FireDB.PIM.Tasks.PlatformUserTaskController tasks;
    private readonly Border taskFlyout;
    private readonly VerticalStackLayout tree = new()
    {
        Spacing = 0,
        Padding = new Thickness(0, 0, 6, 0),
        MinimumWidthRequest = 250,
        MaximumWidthRequest = 300
    };
    private readonly ScrollView treeScroll;
    /// <summary>
    /// Key to the row border that shows selection by colour; ApplySelection does nothing for keys
    /// that are not registered here.
    /// </summary>
    private readonly Dictionary<string, Border> nodeRows = new(StringComparer.Ordinal);
    /// <summary>
    /// Key to the label that gets the "✓ " prefix while its row is selected.
    /// </summary>
    private readonly Dictionary<string, Label> nodeLabels = new(StringComparer.Ordinal);
    /// <summary>
    /// Key to the child container of an expandable node; category entries are removed before each
    /// category rebuild.
    /// </summary>
    private readonly Dictionary<string, VerticalStackLayout> childHosts = new(StringComparer.Ordinal);
    /// <summary>
    /// These two containers are inserted into the tree once and then cleared and refilled on each
    /// reload, so the surrounding tree is never rebuilt.
    /// </summary>
    private readonly VerticalStackLayout assetCategories = new() { Spacing = 0 };
    private readonly VerticalStackLayout articleCategories = new() { Spacing = 0 };

    /// <summary>
    /// Fingerprint of the last loaded category list; empty until the first reload with data.
    /// </summary>
    private string categoryFingerprint = string.Empty;
    /// <summary>
    /// Section of the category tree currently shown, or null while module navigation is shown;
    /// SelectCategory falls back to "Assets" when it is null.
    /// </summary>
    private string? area;
    private Guid? selectedCategoryId;
    /// <summary>
    /// Callback supplied by ShowCategoryTree; it receives the chosen category id, or null for "Alle
    /// Kategorien".
    /// </summary>
    private Action<Guid?>? categorySelected;

    public int FullTreeBuildCount => state.FullTreeBuildCount;
    public Guid TreeInstanceId { get; } = Guid.NewGuid();

    public InventoryWorkspaceLayout(IPimNavigationService navigation, global::FireDB.PIM.Tasks.PlatformUserTaskController? tasks = null)
    {
        this.navigation = navigation;
        // A controller may be omitted; every later use tests tasks for null before touching it.
        this.tasks = tasks!;
        taskButton = new ImageButton
        {
            Source = "pim_glocke_off.png",
            BackgroundColor = Colors.Transparent,
            Padding = 2,
            Aspect = Aspect.AspectFit,
            WidthRequest = 42,
            HeightRequest = 42,
            AutomationId = "PlatformUserTasks"
        };
        ToolTipProperties.SetText(taskButton, "Meine Aufgaben");
        SemanticProperties.SetDescription(taskButton, "Meine Aufgaben");
        taskButton.Clicked += async (_, _) => await OpenTasksAsync();
        if (this.tasks is not null)
        {
            this.tasks.Changed += OnTasksChanged;
            // Refreshes on load so the bell reflects the current open-task count as soon as the
            // layout appears.
            Loaded += async (_, _) => await this.tasks.RefreshAsync();
        }
        // Hidden until ShowTaskFlyout fills it. It spans both rows of the content column, anchored
        // to the top right and moved 84 units down, and its high ZIndex draws it above the header
        // and the content.
        taskFlyout = new Border
        {
            IsVisible = false,
            WidthRequest = 460,
            MaximumHeightRequest = 420,
            Padding = 12,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Start,
            TranslationY = 84,
            Margin = new Thickness(0, 0, 10, 0),
            ZIndex = 1000,
            BackgroundColor = Colors.White,
            Stroke = Color.FromArgb("#8A6A38"),
            StrokeThickness = 2,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Shadow = new Shadow{Brush=Brush.Black,Opacity=.25f,Radius=10,Offset=new Point(0,4)}
        };
        taskFlyout.AutomationId="PimTaskFlyout";

        // Row 0 is the 92-unit header and row 1 holds the tree and the content; column 0 is 280
        // units for the tree and column 1 takes the rest.
        RowDefinitions = new RowDefinitionCollection
        {
            new RowDefinition(new GridLength(92)),
            new RowDefinition(GridLength.Star)
        };
        ColumnDefinitions = new ColumnDefinitionCollection
        {
            new ColumnDefinition(new GridLength(280)),
            new ColumnDefinition(GridLength.Star)
        };
        RowSpacing = 8;
        ColumnSpacing = 8;
        Padding = 0;
        BackgroundColor = Colors.Transparent;

        // The height is pinned three ways so that swapping headers of different sizes cannot
        // change the height of the first row.
        headerHost.HeightRequest = 92;
        headerHost.MinimumHeightRequest = 92;
        headerHost.MaximumHeightRequest = 92;
        headerHost.AutomationId = "PimStableHeaderHost";
        Grid.SetColumnSpan(headerHost, 2);
        Children.Add(headerHost);

        treeScroll = new ScrollView
        {
            Content = tree,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always
        };
        // Records every scroll offset so RestoreScrollAsync can return to it after category rows
        // are rebuilt.
        treeScroll.Scrolled += (_, e) => state.ScrollY = e.ScrollY;
        var treeFrame = new Border{Style=Inventory.Resource<Style>("PimWorkspaceBorder"),Padding=10,Content=Inventory.WithScrollHint(treeScroll)};
        Grid.SetRow(treeFrame, 1);
        Children.Add(treeFrame);

        var contentFrame = new Border{Style=Inventory.Resource<Style>("PimWorkspaceBorder"),Padding=12,Content=contentHost};
        Grid.SetRow(contentFrame, 1);
        Grid.SetColumn(contentFrame, 1);
        Children.Add(contentFrame);
        // Added last among the children so it sits over both rows of the content column.
        Grid.SetColumn(taskFlyout,1); Grid.SetRowSpan(taskFlyout,2);
        Children.Add(taskFlyout);

        // The order matters: the rows must exist before the build is recorded and before
        // ShowModuleNavigation, whose SetSelection looks rows up in nodeRows.
        BuildPersistentTree();
        state.RecordInitialBuild();
        ShowModuleNavigation();
    }

    public void SetContent(View content) => contentHost.Content = content;

    /// <summary>
    /// Only the two known header types receive the shared task button; any other header is shown
    /// without it. The reference check skips reassigning a header that is already hosted.
    /// </summary>
    public void SetHeader(View header)
    {
        if (header is Controls.InventoryManagementHeader management)
        {
            management.SetTaskButton(taskButton);
        }
        else if (header is InventoryWorkspaceHeader inventory)
        {
            inventory.SetTaskButton(taskButton);
        }

        if (!ReferenceEquals(headerHost.Content, header))
        {
            headerHost.Content = header;
        }
    }

    /// <summary>
    /// Changed may be raised off the UI thread, so the button is updated on the main thread. With
    /// no controller, the count is 0 and the bell shows off.
    /// </summary>
    private void OnTasksChanged(object? sender, EventArgs e) => MainThread.BeginInvokeOnMainThread(() =>
    {
        var count=tasks?.Current.OpenCount??0;
        taskButton.Source = count>0 ? "pim_glocke_on.png" : "pim_glocke_off.png";
        SemanticProperties.SetDescription(taskButton,count==0?"Meine Aufgaben: keine offenen Aufgaben":$"Meine Aufgaben: {count} offen");
    });
    /// <summary>
    /// Returns an already completed task when no controller exists.
    /// </summary>
    public Task RefreshTasksAsync(CancellationToken ct=default)=>tasks?.RefreshAsync(ct)??Task.CompletedTask;
    /// <summary>
    /// Toggles the flyout. When opening, it refreshes first and then chooses: no open tasks shows
    /// an alert, exactly one item navigates straight to it, and more than one lists them in the
    /// flyout. Nothing happens without a controller or a hosting page.
    /// </summary>
    private async Task OpenTasksAsync()
    {
        if(tasks is null || Window?.Page is not {} page) return;
        if(taskFlyout.IsVisible){taskFlyout.IsVisible=false;return;}
        await tasks.RefreshAsync();
        if(tasks.Current.OpenCount==0){await page.DisplayAlert("Meine Aufgaben","Keine offenen Aufgaben.","OK");return;}
        if(tasks.Current.Items.Count==1){await NavigateTaskAsync(tasks.Current.Items[0]);return;}
        ShowTaskFlyout(tasks.Current.Items);
    }

    /// <summary>
    /// Rebuilds the flyout content from scratch on each opening: a header with the item count and a
    /// close button, then one tappable row per task.
    /// </summary>
    private void ShowTaskFlyout(IReadOnlyList<FireDB.Shared.DTOs.Platform.UserTaskDto> items)
    {
        var content=new VerticalStackLayout{Spacing=8};
        var close=new Button{Text="×",FontSize=20,WidthRequest=38,HeightRequest=34,Padding=0,HorizontalOptions=LayoutOptions.End,BackgroundColor=Colors.Transparent,TextColor=Color.FromArgb("#111827"),AutomationId="PimTaskFlyoutClose"};
        close.Clicked+=(_,_)=>taskFlyout.IsVisible=false;
        var header=new Grid{ColumnDefinitions={new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Auto)}};
        header.Add(new Label{Text=$"Meine Aufgaben ({items.Count})",FontSize=20,FontAttributes=FontAttributes.Bold,VerticalOptions=LayoutOptions.Center});
        header.Add(close,1,0); content.Add(header);

        var list=new VerticalStackLayout{Spacing=7};
        foreach(var task in items)
        {
            // The optional "reference" scope entry is appended to the role name, so role "Einkauf"
            // with reference "B-12" reads "Einkauf · B-12". A blank or missing reference shows the
            // role alone.
            string? reference=task.OrganizationalScope.TryGetValue("reference",out var value)?Convert.ToString(value):null;
            var row=new Border{HorizontalOptions=LayoutOptions.Fill,MinimumHeightRequest=66,Padding=new Thickness(12,8),BackgroundColor=Color.FromArgb("#F2F5F7"),Stroke=Color.FromArgb("#B8C2CC"),StrokeThickness=1,StrokeShape=new Microsoft.Maui.Controls.Shapes.RoundRectangle{CornerRadius=7},AutomationId="PimTask_"+task.TaskId};
            var stack=new VerticalStackLayout{Spacing=3};
            stack.Children.Add(new Label{Text=task.Title,FontAttributes=FontAttributes.Bold,TextColor=Color.FromArgb("#111827")});
            stack.Children.Add(new Label{Text=task.RequiredRoleDisplayName+(string.IsNullOrWhiteSpace(reference)?string.Empty:" · "+reference),FontSize=12,TextColor=Color.FromArgb("#52606D")});
            row.Content=stack; SemanticProperties.SetDescription(row,"Aufgabe öffnen: "+task.Title);
            // Hides the flyout before navigating, so it does not stay open over the target.
            var tap=new TapGestureRecognizer();tap.Tapped+=async(_,_)=>{taskFlyout.IsVisible=false;await NavigateTaskAsync(task);};
            row.GestureRecognizers.Add(tap);list.Add(row);
        }
        // Capping the list at 330 keeps the title row and the list inside the flyout's 420-unit
        // maximum height.
        var scroll=new ScrollView{Content=list,MaximumHeightRequest=330,VerticalScrollBarVisibility=ScrollBarVisibility.Always};content.Add(scroll);
        taskFlyout.Content=content;taskFlyout.IsVisible=true;
    }

    /// <summary>
    /// Delegates to the controller and shows an alert, only if a page is available, for any status
    /// that is not treated as success.
    /// </summary>
    private async Task NavigateTaskAsync(FireDB.Shared.DTOs.Platform.UserTaskDto task)
    {
        if(tasks is null) return;
        var result=await tasks.NavigateAsync(task);
        // Navigated and Focused count as success, and so do Opened and Activated (the PIM handler's
        // answer: the window it navigated). Every other status is reported to the user along with its name.
        if(result.Status is FireDB.Shared.Navigation.ResourceNavigationStatus.Navigated or FireDB.Shared.Navigation.ResourceNavigationStatus.Focused or FireDB.Shared.Navigation.ResourceNavigationStatus.Opened or FireDB.Shared.Navigation.ResourceNavigationStatus.Activated) return;
        if(Window?.Page is {} page)await page.DisplayAlert("Aufgabe konnte nicht geöffnet werden",$"Das Navigationsziel wurde abgewiesen ({result.Status}).","OK");
    }

    /// <summary>
    /// Detaches from the controller's Changed event so the controller no longer references this
    /// layout, hides and empties the flyout, and clears every host, container and key lookup.
    /// </summary>
    public void Release()
    {
        if(tasks is not null)tasks.Changed-=OnTasksChanged;
        taskFlyout.IsVisible=false;taskFlyout.Content=null;
        contentHost.Content = null;
        headerHost.Content = null;
        treeScroll.Content = null;
        tree.Clear();
        nodeRows.Clear();
        nodeLabels.Clear();
        childHosts.Clear();
        assetCategories.Clear();
        articleCategories.Clear();
        categorySelected = null;
    }

    /// <summary>
    /// Leaves the category context: clears the section, the selected id and the callback, and
    /// removes the highlight from whatever row was selected.
    /// </summary>
    public void ShowModuleNavigation()
    {
        area = null;
        selectedCategoryId = null;
        categorySelected = null;
        SetSelection(null);
    }

    /// <summary>
    /// Loads the category rows before selecting, so the target row exists. A selected category
    /// picks its section-specific key; otherwise "Assets" picks AssetsKey and any other section
    /// picks ArticlesKey.
    /// </summary>
    public void ShowCategoryTree(string section,
                                 IReadOnlyList<InventoryCategoryTreeNodeDto> values,
                                 Guid? selectedCategory,
                                 Action<Guid?> selectCategory)
    {
        EnsureNavigationStructure(values);
        area = section;
        selectedCategoryId = selectedCategory;
        categorySelected = selectCategory;
        SetSelection(selectedCategory.HasValue
            ? CategoryKey(selectedCategory.Value, section)
            : section == "Assets" ? AssetsKey : ArticlesKey);
    }

    /// <summary>
    /// An empty list never triggers a rebuild, so existing category rows stay; otherwise a rebuild
    /// happens only when the ordered ids and names differ from the last load.
    /// </summary>
    public void EnsureNavigationStructure(IReadOnlyList<InventoryCategoryTreeNodeDto> values)
    {
        var fingerprint = Fingerprint(values);
        if (values.Count > 0 && !string.Equals(categoryFingerprint, fingerprint, StringComparison.Ordinal))
        {
            ReloadNavigationStructure(values);
        }
    }

    /// <summary>
    /// Unconditionally rebuilds both category sections from the same nodes and stores the new
    /// fingerprint.
    /// </summary>
    public void ReloadNavigationStructure(IReadOnlyList<InventoryCategoryTreeNodeDto> values)
    {
        categoryFingerprint = Fingerprint(values);
        // Collects the keys of every category, at every depth and in both sections, that the
        // rebuild will create, and hands them to the state object.
        HashSet<string> structuralKeys = Flatten(values).Select(node => CategoryKey(node.CategoryId, "Assets"))
            .Concat(Flatten(values).Select(node => CategoryKey(node.CategoryId, "Artikel")))
            .ToHashSet(StringComparer.Ordinal);
        state.RetainExistingKeys(structuralKeys);
        // Stale category entries must leave the lookups before the new rows register under the
        // same keys.
        RemoveCategoryRegistry();
        assetCategories.Clear();
        articleCategories.Clear();
        // Tapping "Alle Kategorien" calls SelectCategory(null), which highlights the section row
        // (AssetsKey or ArticlesKey) rather than this row's own category:all key.
        AddCategoryRow(assetCategories, "Alle Kategorien", "category:all:Assets", 2, () => SelectCategory(null));
        AddCategoryRow(articleCategories, "Alle Kategorien", "category:all:Artikel", 2, () => SelectCategory(null));
        foreach (var node in values)
        {
            assetCategories.Add(CategoryNode(node, 2, "Assets"));
            articleCategories.Add(CategoryNode(node, 2, "Artikel"));
        }
        // The old row objects are gone, so the remembered selection is reapplied to the new rows;
        // the scroll restore is started but not awaited.
        state.RecordStructuralRefresh();
        SetSelection(state.SelectedKey);
        _ = RestoreScrollAsync();
    }

    /// <summary>
    /// Builds the whole tree once, in display order. The category containers are inserted empty
    /// here and are filled later by ReloadNavigationStructure. Leaf roots with no action appear
    /// dimmed and do not respond to taps.
    /// </summary>
    private void BuildPersistentTree()
    {
        tree.Add(new Label
        {
            Text = "Beschaffung & Inventar",
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            TextColor = Inventory.Color("PimTextPrimary", "#111827"),
            Margin = new Thickness(6, 2, 0, 8)
        });
        AddLeafRoot("navigation:dashboard", "Dashboard", navigation.OpenDashboard);
        AddExpandableRoot("module:procurement", "Beschaffung", host =>
        {
            AddChild(host, "procurement:dashboard", "Übersicht", 1, navigation.OpenProcurementDashboard);
            AddChild(host, "procurement:search", "Suche", 1, navigation.OpenProcurementSearch);
            AddChild(host, "procurement:requirements", "Bedarfe", 1, () => navigation.OpenProcurementList("requirements"));
            AddChild(host, "procurement:cases", "Beschaffungsakten", 1, () => navigation.OpenProcurementList("cases"));
            AddChild(host, "procurement:specifications", "Spezifikationen", 1, () => navigation.OpenProcurementList("specifications"));
            AddChild(host, "procurement:procedures", "Vergabeverfahren", 1, () => navigation.OpenProcurementList("procedures"));
            AddChild(host, "procurement:solicitations", "Angebotsanfragen", 1, () => navigation.OpenProcurementList("solicitations"));
            AddChild(host, "procurement:tenders", "Ausschreibungen", 1, () => navigation.OpenProcurementList("tenders"));
            AddChild(host, "procurement:participants", "Teilnehmende", 1, () => navigation.OpenProcurementList("participants"));
            AddChild(host, "procurement:bids", "Angebote", 1, () => navigation.OpenProcurementList("bids"));
            AddChild(host, "procurement:openings", "Angebotsöffnungen", 1, () => navigation.OpenProcurementList("openings"));
            AddChild(host, "procurement:evaluations", "Bewertungen", 1, () => navigation.OpenProcurementList("evaluations"));
            AddChild(host, "procurement:awards", "Zuschläge", 1, () => navigation.OpenProcurementList("awards"));
            AddChild(host, "procurement:orders", "Bestellungen", 1, () => navigation.OpenProcurementList("orders"));
            AddChild(host, "procurement:receipts", "Wareneingänge", 1, () => navigation.OpenProcurementList("receipts"));
            AddChild(host, "procurement:documents", "Dokumente", 1, () => navigation.OpenProcurementList("documents"));
            AddChild(host, "procurement:document-requirements", "Dokumentanforderungen", 1, () => navigation.OpenProcurementList("document-requirements"));
            AddChild(host, "procurement:regulatory-decisions", "Regulatorik", 1, () => navigation.OpenProcurementList("regulatory-decisions"));
        });
        AddExpandableRoot("module:inventory", "Inventar", host =>
        {
            AddChild(host, AssetsKey, "Assets", 1, navigation.OpenAssets);
            // Places the asset category rows directly under the "Assets" row, inside the
            // "Inventar" children.
            host.Add(assetCategories);
            AddChild(host, "navigation:stock", "Bestand", 1, navigation.OpenStock);
            AddChild(host, "navigation:locations", "Standorte", 1, navigation.OpenLocations);
            AddChild(host, "navigation:search", "Suche / Scan", 1, navigation.OpenSearch);
        });
        AddExpandableRoot("module:articles", "Artikel", host =>
        {
            AddChild(host, ArticlesKey, "Artikelliste", 1, navigation.OpenArticles);
            host.Add(articleCategories);
        });
        AddLeafRoot("navigation:suppliers", "Lieferanten");
        AddLeafRoot("navigation:categories", "Kategorien");
        AddLeafRoot("navigation:workflows", "Workflows");
        AddLeafRoot("navigation:reports", "Auswertungen");
        AddExpandableRoot("module:templates", "Vorlagen", host =>
        {
            AddChild(host, "procurement:templates:upload", "Upload", 1, () => navigation.OpenTemplates("upload"));
            AddChild(host, "procurement:templates:mapping", "Mapping", 1, () => navigation.OpenTemplates("mapping"));
        });
        AddExpandableRoot("navigation:admin", "Administration", admin =>
        {
            AddExpandableNode(admin, "navigation:admin:regulatory", "Vorgaben & Regelwerke", 1, regulatory =>
            {
                AddChild(regulatory, "procurement:regulatory-rules", "Regelwerk konfigurieren", 2,
                    () => navigation.OpenProcurementList("regulatory-rules"));
                AddChild(regulatory, "procurement:jurisdictions", "Geltungsbereiche", 2,
                    () => navigation.OpenProcurementList("jurisdictions"));
                AddChild(regulatory, "procurement:regulatory-sources", "Quellen & Nachweise", 2,
                    () => navigation.OpenProcurementList("regulatory-sources"));
                AddChild(regulatory, "procurement:regulatory-decisions", "Regelwerk testen", 2,
                    () => navigation.OpenProcurementList("regulatory-decisions"));
                AddChild(regulatory, "procurement:regulatory-profile-versions", "Freigabe & Veröffentlichung", 2,
                    () => navigation.OpenProcurementList("regulatory-profile-versions"));
            });
        });
    }

    /// <summary>
    /// Only highlights a row and does not navigate: "bids" selects "procurement:bids".
    /// </summary>
    public void SelectProcurement(string key) => SetSelection("procurement:" + key);
    public void SelectDashboard() => SetSelection("navigation:dashboard");

    /// <summary>
    /// Children are built eagerly even while collapsed. Initial visibility and arrow come from the
    /// stored expansion state, and a tap plays the press animation, flips the stored state, and
    /// updates visibility and arrow from the result.
    /// </summary>
    private void AddExpandableRoot(string key, string label, Action<VerticalStackLayout> renderChildren)
    {
        var rootLabel = new Label
        {
            Text = Arrow(state.IsExpanded(key), label),
            Style = Inventory.Resource<Style>("PimTreeChildLabel"),
            FontSize = 14,
            FontAttributes = FontAttributes.Bold
        };
        var root = TreeBorder(rootLabel,
            Inventory.Color("PimTreeRootBackground", "#FFF3D6"),
            Inventory.Color("PimBorder", "#D1D5DB"),
            36,
            new Thickness(10, 6));
        var children = new VerticalStackLayout { Spacing = 0, IsVisible = state.IsExpanded(key) };
        renderChildren(children);
        nodeRows[key] = root;
        nodeLabels[key] = rootLabel;
        childHosts[key] = children;
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) =>
        {
            await AnimateTapElementAsync(root);
            children.IsVisible = state.ToggleExpanded(key);
            rootLabel.Text = Arrow(children.IsVisible, label);
        };
        root.GestureRecognizers.Add(tap);
        tree.Add(root);
        tree.Add(children);
    }

    /// <summary>
    /// Same as AddExpandableRoot, but it goes into a parent's child container and is indented by 10
    /// + 12 × level, so level 1 gets a left padding of 22.
    /// </summary>
    private void AddExpandableNode(VerticalStackLayout host, string key, string label, int level,
        Action<VerticalStackLayout> renderChildren)
    {
        var rootLabel = new Label
        {
            Text = Arrow(state.IsExpanded(key), label),
            Style = Inventory.Resource<Style>("PimTreeChildLabel"),
            FontSize = 14,
            FontAttributes = FontAttributes.Bold
        };
        var root = TreeBorder(rootLabel,
            Inventory.Color("PimTreeRootBackground", "#FFF3D6"),
            Inventory.Color("PimBorder", "#D1D5DB"),
            36,
            new Thickness(10 + (12 * level), 6));
        var children = new VerticalStackLayout { Spacing = 0, IsVisible = state.IsExpanded(key) };
        renderChildren(children);
        nodeRows[key] = root;
        nodeLabels[key] = rootLabel;
        childHosts[key] = children;
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) =>
        {
            await AnimateTapElementAsync(root);
            children.IsVisible = state.ToggleExpanded(key);
            rootLabel.Text = Arrow(children.IsVisible, label);
        };
        root.GestureRecognizers.Add(tap);
        host.Add(root);
        host.Add(children);
    }

    /// <summary>
    /// The three leading spaces line the text up with expandable roots, whose arrow prefix is one
    /// character plus two spaces. A tap selects the row before it runs the action.
    /// </summary>
    private void AddLeafRoot(string key, string label, Action? action = null)
    {
        var text = new Label
        {
            Text = "   " + label,
            Style = Inventory.Resource<Style>("PimTreeChildLabel"),
            FontSize = 14,
            FontAttributes = FontAttributes.Bold
        };
        var item = TreeBorder(text,
            Inventory.Color("PimTreeRootBackground", "#FFF3D6"),
            Inventory.Color("PimBorder", "#D1D5DB"),
            36,
            new Thickness(10, 6));
        if (action is null)
            item.Opacity = 0.62;
        else
            item.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { SetSelection(key); action(); })
            });
        nodeRows[key] = item;
        nodeLabels[key] = text;
        tree.Add(item);
    }

    /// <summary>
    /// The row's border and its label are both registered under the key; the label is the Label
    /// that TreeItem places as content.
    /// </summary>
    private void AddChild(VerticalStackLayout host, string key, string label, int level, Action action)
    {
        var item = TreeItem(label);
        nodeRows[key] = item;
        nodeLabels[key] = (Label)item.Content;
        var row = TreeLineRow(item, level);
        if (action is null)
            row.Opacity = 0.58;
        else
            row.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { SetSelection(key); action(); })
            });
        host.Add(row);
    }

    /// <summary>
    /// A tap only runs the action, so selection is left to it; the callers pass SelectCategory,
    /// which selects.
    /// </summary>
    private void AddCategoryRow(VerticalStackLayout host, string label, string key, int depth, Action action)
    {
        var item = TreeItem(label);
        nodeRows[key] = item;
        nodeLabels[key] = (Label)item.Content;
        var row = TreeLineRow(item, depth);
        row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(action) });
        host.Add(row);
    }

    /// <summary>
    /// Builds one category and, recursively, its children one depth deeper. The key includes the
    /// section, so the same category gets separate rows under Assets and Artikel. Tapping the
    /// marker toggles expansion, and tapping the item selects the category.
    /// </summary>
    private View CategoryNode(InventoryCategoryTreeNodeDto node, int depth, string section)
    {
        var key = CategoryKey(node.CategoryId, section);
        var stack = new VerticalStackLayout { Spacing = 0 };
        var item = TreeItem(node.Name);
        nodeRows[key] = item;
        nodeLabels[key] = (Label)item.Content;
        var children = new VerticalStackLayout { Spacing = 0, IsVisible = state.IsExpanded(key) };
        childHosts[key] = children;
        foreach (var child in node.Children)
        {
            children.Add(CategoryNode(child, depth + 1, section));
        }
        // "·" marks a leaf, "v" an expanded node and ">" a collapsed node.
        var marker = node.Children.Count == 0 ? "·" : state.IsExpanded(key) ? "v" : ">";
        var row = TreeLineRow(item, depth, marker, node.Children.Count == 0 ? null : async markerLabel =>
        {
            await AnimateTapElementAsync(item);
            children.IsVisible = state.ToggleExpanded(key);
            markerLabel.Text = children.IsVisible ? "v" : ">";
        });
        item.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => SelectCategory(node.CategoryId)) });
        stack.Add(row);
        stack.Add(children);
        return stack;
    }

    /// <summary>
    /// With area null the key is built for "Assets". A null id selects the section row: ArticlesKey
    /// only when area is "Artikel", otherwise AssetsKey. The callback runs after the highlight.
    /// </summary>
    private void SelectCategory(Guid? id)
    {
        selectedCategoryId = id;
        SetSelection(id.HasValue ? CategoryKey(id.Value, area ?? "Assets")
            : area == "Artikel" ? ArticlesKey : AssetsKey);
        categorySelected?.Invoke(id);
    }

    /// <summary>
    /// The old highlight is removed before the new one is applied, so selecting the same key again
    /// ends selected. A null key only clears.
    /// </summary>
    private void SetSelection(string? key)
    {
        var old = state.SelectedKey;
        state.Select(key);
        if (old is not null) ApplySelection(old, false);
        if (key is not null) ApplySelection(key, true);
    }

    /// <summary>
    /// Unselected rows return to the root background when the key is a module, an admin key or one
    /// of the listed top-level navigation keys, and to white otherwise, so "module:inventory" gets
    /// the root colour and "procurement:bids" gets white.
    /// </summary>
    private void ApplySelection(string key, bool selected)
    {
        if (!nodeRows.TryGetValue(key, out var node)) return;
        // Keep ownership lifecycle-safe: do not clear/reuse shared Style objects during
        // every selection.  Explicit values preserve visual state without mutating style
        // resources that may still be owned by the application dictionary/windows.
        node.BackgroundColor = selected ? Color.FromArgb("#DBEAFE")
            : key.StartsWith("module:", StringComparison.Ordinal) || key.StartsWith("navigation:dashboard", StringComparison.Ordinal) || key.StartsWith("navigation:suppliers", StringComparison.Ordinal) || key.StartsWith("navigation:categories", StringComparison.Ordinal) || key.StartsWith("navigation:workflows", StringComparison.Ordinal) || key.StartsWith("navigation:reports", StringComparison.Ordinal) || key.StartsWith("navigation:admin", StringComparison.Ordinal) ? Inventory.Color("PimTreeRootBackground", "#FFF3D6") : Colors.White;
        node.Stroke = selected ? Inventory.Color("PimButtonBlue", "#2563EB")
            : Inventory.Color("PimBorderLight", "#E5E7EB");
        if (nodeLabels.TryGetValue(key, out var label))
        {
            // Adds "✓ " only if it is not already there; deselecting strips leading check marks
            // and spaces.
            label.Text = selected && !label.Text.StartsWith("✓ ", StringComparison.Ordinal)
                ? "✓ " + label.Text
                : !selected ? label.Text.TrimStart('✓', ' ') : label.Text;
        }
    }

    /// <summary>
    /// Takes a snapshot with ToArray, because removing entries from a Dictionary while enumerating
    /// its Keys throws.
    /// </summary>
    private void RemoveCategoryRegistry()
    {
        foreach (var key in nodeRows.Keys.Where(key => key.StartsWith("category:", StringComparison.Ordinal)).ToArray())
        {
            nodeRows.Remove(key);
            nodeLabels.Remove(key);
            childHosts.Remove(key);
        }
    }

    /// <summary>
    /// Yielding first lets the rebuilt rows be laid out before scrolling. A zero offset skips
    /// scrolling, and the jump is not animated.
    /// </summary>
    private async Task RestoreScrollAsync()
    {
        await Task.Yield();
        if (state.ScrollY > 0)
            await treeScroll.ScrollToAsync(0, state.ScrollY, false);
    }

    /// <summary>
    /// Joins each node's id (32 hex digits) and name in pre-order with '|', giving
    /// "idA:Pumpen|idB:Filter". Any change of id, name or order changes the string.
    /// </summary>
    private static string Fingerprint(IEnumerable<InventoryCategoryTreeNodeDto> values) =>
        string.Join('|', Flatten(values).Select(node => $"{node.CategoryId:N}:{node.Name}"));

    /// <summary>
    /// Pre-order: each node comes first, followed by all of its descendants, before its next
    /// sibling.
    /// </summary>
    private static IEnumerable<InventoryCategoryTreeNodeDto> Flatten(IEnumerable<InventoryCategoryTreeNodeDto> values) =>
        values.SelectMany(node => new[] { node }.Concat(Flatten(node.Children)));

    /// <summary>
    /// Every category key starts with "category:", which is the prefix RemoveCategoryRegistry
    /// matches; for example "category:Assets:" followed by 32 hex digits.
    /// </summary>
    private static string CategoryKey(Guid id, string section) => $"category:{section}:{id:N}";
    /// <summary>
    /// Gives "v  Inventar" when expanded and "&gt;  Inventar" when collapsed.
    /// </summary>
    private static string Arrow(bool expanded, string label) => (expanded ? "v" : ">") + "  " + label;

    /// <summary>
    /// Content is always a Label, which callers cast back in order to register it for the check
    /// mark.
    /// </summary>
    private static Border TreeItem(string text)
    {
        var item = new Border
        {
            Style = Inventory.Resource<Style>("PimTreeChildItem"),
            BackgroundColor = Colors.White,
            Stroke = Inventory.Color("PimBorderLight", "#E5E7EB")
        };
        item.Content = new Label { Text = text, Style = Inventory.Resource<Style>("PimTreeChildLabel") };
        return item;
    }

    private static Border TreeBorder(View content, Color background, Color stroke,
        double height, Thickness padding) => new()
    {
        Style = Inventory.Resource<Style>("PimTreeChildItem"),
        BackgroundColor = background,
        Stroke = stroke,
        StrokeThickness = 1,
        HeightRequest = height,
        Padding = padding,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
        Content = content
    };

    /// <summary>
    /// The columns are an indent of level × 10 (depth 2 gives 20), a 16-unit vertical guide line,
    /// an 18-unit branch with the optional marker, and the item. The marker label is always passed
    /// to toggle, so the toggle can rewrite its text, but it is shown only when the marker is
    /// non-empty; its white background hides the branch line behind it.
    /// </summary>
    private static Grid TreeLineRow(Border item, int level, string marker = "", Func<Label, Task>? toggle = null)
    {
        var row = new Grid
        {
            HeightRequest = 36,
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(level * 10)),
                new ColumnDefinition(new GridLength(16)),
                new ColumnDefinition(new GridLength(18)),
                new ColumnDefinition(GridLength.Star)
            }
        };
        // An invisible BoxView holds the indent column.
        row.Add(new BoxView { Opacity = 0 });
        var vertical = new BoxView
        {
            WidthRequest = 2,
            BackgroundColor = Inventory.Color("PimTextHint", "#374151"),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Fill
        };
        SetColumn(vertical, 1);
        row.Children.Add(vertical);

        var branch = new Grid();
        branch.Add(new BoxView
        {
            HeightRequest = 2,
            BackgroundColor = Inventory.Color("PimTextHint", "#374151"),
            VerticalOptions = LayoutOptions.Center
        });
        var markerLabel = new Label
        {
            Text = marker,
            FontSize = 12,
            BackgroundColor = Colors.White,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center
        };
        if (!string.IsNullOrEmpty(marker))
            branch.Add(markerLabel);
        if (toggle is not null)
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += async (_, _) => await toggle(markerLabel);
            branch.GestureRecognizers.Add(tap);
        }
        SetColumn(branch, 2);
        row.Children.Add(branch);

        SetColumn(item, 3);
        row.Children.Add(item);
        return row;
    }

    /// <summary>
    /// Shrinks to 98% over 60 ms, then returns over 80 ms. Callers await this before toggling, so
    /// expansion follows the animation.
    /// </summary>
    private static async Task AnimateTapElementAsync(VisualElement element)
    {
        await element.ScaleTo(0.98, 60, Easing.CubicOut);
        await element.ScaleTo(1.0, 80, Easing.CubicIn);
    }
}
