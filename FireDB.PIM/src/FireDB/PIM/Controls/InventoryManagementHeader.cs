/*
 * Provides the shared building blocks for inventory screens. It includes resource-backed styling
 * helpers with hard-coded fallbacks, button factories, and helpers that detach views from their
 * current parent before they are reparented. It also supplies a fixed-height header that lays out
 * a title block, a persistent search field, action buttons and a task-button frame in one grid. A
 * row-based table keeps every row on the same column widths. The header and the table route each
 * incoming view through Detach, so a view can be handed over while it still sits in another
 * container.
 */
using System;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FireDB.PIM.Controls;

public static class InventoryVisual
{
    public static readonly Color InputBackground = Colors.White;

    /// <summary>
    /// Yields null when there is no running Application, the key is absent, or the stored value is
    /// not a T. Callers therefore assign the result directly to Style and accept null as "no
    /// style".
    /// </summary>
    public static T? Resource<T>(string key) where T : class =>
        Application.Current?.Resources.TryGetValue(key, out var value) == true ? value as T : null;

    /// <summary>
    /// The fallback is a hex string parsed by Color.FromArgb. It is used whenever the key is
    /// missing or holds something other than a Color, so screens still render without the resource
    /// dictionary.
    /// </summary>
    public static Color Color(string key, string fallback) =>
        Application.Current?.Resources.TryGetValue(key, out var value) == true && value is Color color ? color : Microsoft.Maui.Graphics.Color.FromArgb(fallback);

    public static Button Action(string text, bool primary = false, bool destructive = false)
    {
        var button = new Button { Text = text, Style = Resource<Style>(primary ? "PimActionButtonSuccess" : "PimInlineButton"), MinimumWidthRequest = 92 };
        // Destructive buttons keep the base style but override background, text and border colours
        // to give the red-on-light look.
        if (destructive)
        {
            button.BackgroundColor = Color("PimInputBackground", "#FFFFFF");
            button.TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#991B1B");
            button.BorderColor = Microsoft.Maui.Graphics.Color.FromArgb("#FCA5A5");
        }
        return button;
    }

    public static Button HeaderAction(string text, bool success = false) =>
        new() { Text = text, Style = Resource<Style>(success ? "PimActionButtonSuccess" : "PimActionButtonPrimary") };

    /// <summary>
    /// Removes the view from whichever of four container kinds currently holds it and returns the
    /// same instance, so calls can be chained inline. For any other parent type, or no parent,
    /// nothing changes. Content-based containers are cleared only when their Content is exactly
    /// this instance.
    /// </summary>
    public static T Detach<T>(T view) where T : View
    {
        switch (view.Parent)
        {
            case Layout layout:
                layout.Remove(view);
                break;
            case Border { Content: not null } border when ReferenceEquals(border.Content, view):
                border.Content = null;
                break;
            case ContentView { Content: not null } container when ReferenceEquals(container.Content, view):
                container.Content = null;
                break;
            case ScrollView { Content: not null } scroll when ReferenceEquals(scroll.Content, view):
                scroll.Content = null;
                break;
        }
        return view;
    }

    /// <summary>
    /// The child list is snapshotted with ToArray because DetachTree removes children from the
    /// collection while it is enumerated. The final Clear drops any children that are not Views.
    /// </summary>
    public static void Clear(Layout layout)
    {
        foreach (var child in layout.Children.OfType<View>().ToArray()) DetachTree(child);
        layout.Clear();
    }

    /// <summary>
    /// Works depth-first: nested layouts and single-content containers are emptied first, and then
    /// the view itself is detached from its parent. A whole subtree is thus released before the
    /// outer layout is cleared.
    /// </summary>
    private static void DetachTree(View view)
    {
        if (view is Layout layout)
        {
            foreach (var child in layout.Children.OfType<View>().ToArray()) DetachTree(child);
            layout.Clear();
        }
        else if (view is Border border && border.Content is View content) { DetachTree(content); border.Content = null; }
        else if (view is ContentView container && container.Content is View innerContent) { DetachTree(innerContent); container.Content = null; }
        else if (view is ScrollView scroll && scroll.Content is View scrollContent) { DetachTree(scrollContent); scroll.Content = null; }
        Detach(view);
    }


/// <summary>
/// Places the scrollable in a star-sized column and a narrow decorative rail in an auto-sized
/// column beside it. The rail's three labels go into rows 0, 1 and 2. The first label keeps the
/// default row 0, which is why only children 1 and 2 get an explicit row.
/// </summary>
public static View WithScrollHint(View scrollable)
{
    var rail = new Border { Style = Resource<Style>("PimScrollHintRail") };
    rail.Content = new Grid
    {
        RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) },
        Children = { new Label { Text = "▲", Style = Resource<Style>("PimScrollHintLabel") }, new Label { Text = "↕", Style = Resource<Style>("PimScrollHintLabel") }, new Label { Text = "▼", Style = Resource<Style>("PimScrollHintLabel") } }
    };
    ((Grid)rail.Content).SetRow(((Grid)rail.Content).Children[1], 1);
    ((Grid)rail.Content).SetRow(((Grid)rail.Content).Children[2], 2);
    var host = new Grid
    {
        ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
        ColumnSpacing = 6
    };
    host.Add(scrollable);
    host.Add(rail, 1, 0);
    return host;
}
}

/// <summary>
/// Its height is fixed because HeightRequest, minimum and maximum are all set to StableHeight.
/// </summary>
public sealed class InventoryManagementHeader : Border
{
    public const double StableHeight = 92;
    public const double ContextWidth = 240;
    public const double ActionWidth = 420;
    private readonly HorizontalStackLayout actionHost;
    private readonly Border taskHost;

    /// <summary>
    /// The grid columns are 240 fixed, 1*, 2* and 58 fixed, with 12 spacing. For an outer width of
    /// 1000, the 10 padding on each side leaves 980. Subtracting 298 of fixed columns and 36 of
    /// spacing leaves 646, which gives about 215 to search and 431 to actions. Every action button
    /// and the search view are detached first, so they may come from an earlier header instance.
    /// </summary>
    public InventoryManagementHeader(string context, string title, View? search, params Button[] actions)
    {
        Style = InventoryVisual.Resource<Style>("PimWorkspaceBorder");
        Padding = 10;
        HeightRequest = StableHeight; MinimumHeightRequest = StableHeight; MaximumHeightRequest = StableHeight;
        AutomationId = "PimStableHeader";
        actionHost = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.End, AutomationId = "PimStableActionHost" };
        taskHost = TaskFrame();
        foreach (var action in actions) actionHost.Add(InventoryVisual.Detach(action));

        var label = new Label { Text = context, FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = InventoryVisual.Color("PimTextPrimary", "#111827"), LineBreakMode = LineBreakMode.TailTruncation };
        var secondary = new Label { Text = title, FontSize = 12, TextColor = InventoryVisual.Color("PimTextSecondary", "#6B7280") };
        // When no search view is given, a disabled placeholder Entry is used, which keeps the
        // layout the same on every screen. The provided view receives the header's style, height
        // and AutomationId in either case.
        View persistedSearch = search ?? new Entry { Placeholder = "In diesem Bereich ist keine Suche verfügbar", IsEnabled = false, BackgroundColor = InventoryVisual.InputBackground };
        persistedSearch.Style = InventoryVisual.Resource<Style>("PimSearchEntry");
        persistedSearch.HeightRequest = 38; persistedSearch.MinimumHeightRequest = 38;
        persistedSearch.VerticalOptions = LayoutOptions.Center;
        persistedSearch.AutomationId = "PimPersistentSearch";
        var searchHost = new Grid { AutomationId = "PimPersistentSearchHost", VerticalOptions = LayoutOptions.Center };
        searchHost.Add(InventoryVisual.Detach(persistedSearch));
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(new GridLength(ContextWidth)), new ColumnDefinition(new GridLength(1, GridUnitType.Star)), new ColumnDefinition(new GridLength(2, GridUnitType.Star)), new ColumnDefinition(new GridLength(58)) },
            ColumnSpacing = 12, HeightRequest = 72
        };
        grid.Add(new VerticalStackLayout { Spacing = 3, VerticalOptions = LayoutOptions.Center, Children = { label, secondary } });
        grid.Add(searchHost, 1, 0);
        grid.Add(actionHost, 2, 0);
        grid.Add(taskHost, 3, 0);
        Content = grid;
    }

    /// <summary>
    /// Replaces whatever the frame held before. The button is detached first so it can be moved
    /// from another header.
    /// </summary>
    public void SetTaskButton(ImageButton button) =>
        taskHost.Content = InventoryVisual.Detach(button);

    /// <summary>
    /// Creates a fresh 54×54 frame on each call, so the instance is not shared. It fits inside the
    /// 58-wide last header column and is aligned to the end.
    /// </summary>
    internal static Border TaskFrame() => new()
    {
        WidthRequest = 54, HeightRequest = 54,
        Padding = 5,
        VerticalOptions = LayoutOptions.Center,
        HorizontalOptions = LayoutOptions.End,
        BackgroundColor = InventoryVisual.Color("PimWorkAreaBackground", "#FFDEAD"),
        Stroke = InventoryVisual.Color("PimBorderLight", "#E5E7EB"),
        StrokeThickness = 1,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
        AutomationId = "PimTaskButtonFrame"
    };
}

/// <summary>
/// The header row is always the first child. Each later AddRow appends one bordered row whose grid
/// copies the same widths array, which keeps the columns aligned.
/// </summary>
public sealed class InventoryDataTable : VerticalStackLayout
{
    private readonly GridLength[] widths;
    private readonly double bodyFontSize;
    private readonly double headerFontSize;

    public InventoryDataTable(string[] headings, params GridLength[] columnWidths)
        : this(headings, columnWidths, 12, 11) { }

    private InventoryDataTable(string[] headings, GridLength[] columnWidths, double bodyFontSize, double headerFontSize)
    {
        widths = columnWidths;
        this.bodyFontSize = bodyFontSize;
        this.headerFontSize = headerFontSize;
        Spacing = 0;
        HorizontalOptions = LayoutOptions.Fill;
        Add(CreateRow(headings, true));
    }

    /// <summary>
    /// Builds the denser variant, with body text at 11 and header text at 10.5 instead of 12 and
    /// 11.
    /// </summary>
    public static InventoryDataTable Compact(string[] headings, params GridLength[] columnWidths) =>
        new(headings, columnWidths, 11, 10.5);

    /// <summary>
    /// The first cell of each text row is bold. Fewer values than widths simply leave the trailing
    /// columns empty.
    /// </summary>
    public void AddRow(string[] values, Action open)
    {
        var row = CreateRow(values, false);
        MakeInteractive(row, open);
        Add(row);
    }

    public void AddRow(View[] cells, Action open)
    {
        var row = CreateRow(cells);
        MakeInteractive(row, open);
        Add(row);
    }

    /// <summary>
    /// Wraps the callback in a Command on a tap recognizer. It also sets a screen-reader hint,
    /// because the row itself is the only tap target.
    /// </summary>
    private static void MakeInteractive(Border row, Action open)
    {
        row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(open) });
        SemanticProperties.SetHint(row, "Details öffnen");
    }

    /// <summary>
    /// Cells are detached before being placed, so views reused from another table move here instead
    /// of gaining a second parent. View rows always use 7 vertical padding and the input
    /// background.
    /// </summary>
    private Border CreateRow(View[] cells)
    {
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(10, 7), HorizontalOptions = LayoutOptions.Fill };
        foreach (var width in widths) grid.ColumnDefinitions.Add(new ColumnDefinition(width));
        for (var i = 0; i < cells.Length; i++)
        {
            var view = InventoryVisual.Detach(cells[i]);
            view.VerticalOptions = LayoutOptions.Center;
            Grid.SetColumn(view, i);
            grid.Children.Add(view);
        }
        return new Border { Content = grid, HorizontalOptions = LayoutOptions.Fill, BackgroundColor = InventoryVisual.InputBackground, Stroke = InventoryVisual.Color("PimBorderLight", "#E5E7EB"), StrokeThickness = 1 };
    }

    /// <summary>
    /// Serves both the header and text body rows. The header uses 7 vertical padding, secondary
    /// text and a section background, while body rows use 9 padding and primary text.
    /// </summary>
    private Border CreateRow(string[] values, bool header)
    {
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(10, header ? 7 : 9), HorizontalOptions = LayoutOptions.Fill };
        foreach (var width in widths) grid.ColumnDefinitions.Add(new ColumnDefinition(width));
        for (var i = 0; i < values.Length; i++)
        {
            var label = new Label
            {
                Text = values[i], FontSize = header ? headerFontSize : bodyFontSize,
                FontAttributes = header || i == 0 ? FontAttributes.Bold : FontAttributes.None,
                TextColor = InventoryVisual.Color(header ? "PimTextSecondary" : "PimTextPrimary", header ? "#6B7280" : "#111827"),
                LineBreakMode = LineBreakMode.TailTruncation, VerticalTextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(label, i);
            grid.Children.Add(label);
        }
        return new Border
        {
            Content = grid, HorizontalOptions = LayoutOptions.Fill,
            BackgroundColor = header ? InventoryVisual.Color("PimSectionHeaderBackground", "#F3F4F6") : InventoryVisual.InputBackground,
            Stroke = InventoryVisual.Color("PimBorderLight", "#E5E7EB"), StrokeThickness = 1
        };
    }
}
