/*
 * Reusable MAUI building blocks for the inventory screens. The header is a fixed-height bar with a
 * title, a subtitle, a disabled search box, status badges and a slot for a task button. The
 * section card has a heading, an optional hint, a divider and stacks that callers fill. The other
 * two are a label/value row and a centered empty-state card. Every color and style comes from
 * InventoryVisual lookups, each color with a hex fallback.
 */
using Microsoft.Maui.Controls;

namespace FireDB.PIM.Controls;

/// <summary>
/// Header bar whose text and badges can be changed after construction through Set, without
/// rebuilding the layout.
/// </summary>
public sealed class InventoryWorkspaceHeader : Border
{
    private readonly Label title;
    private readonly Label subtitle;
    /// <summary>
    /// Holds the badges; Set empties and refills it on each call.
    /// </summary>
    private readonly HorizontalStackLayout statusHost;
    /// <summary>
    /// Slot for the task button; its frame comes from InventoryManagementHeader.TaskFrame and
    /// SetTaskButton replaces its content.
    /// </summary>
    private readonly Border taskHost;

    public InventoryWorkspaceHeader(string heading, string? detail = null)
    {
        title = new Label { FontSize = 24, FontAttributes = FontAttributes.Bold };
        subtitle = new Label { FontSize = 13 };
        statusHost = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        // Inner grid height 72 plus padding 10 on top and bottom gives the fixed 92 used for the
        // height, minimum and maximum.
        Style = InventoryVisual.Resource<Style>("PimWorkspaceBorder"); Padding = 10; HeightRequest = 92; MinimumHeightRequest = 92; MaximumHeightRequest = 92; AutomationId = "PimStableHeader";
        title.TextColor = InventoryVisual.Color("PimTextPrimary", "#111827"); subtitle.TextColor = InventoryVisual.Color("PimTextSecondary", "#6B7280");
        // Set needs title, subtitle and statusHost to exist, so it must stay after their
        // construction.
        Set(heading, detail);
        var left = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, Children = { title, subtitle } };
        // The search box is disabled and only shows a placeholder saying no search is available
        // here.
        var search = new Entry { Style = InventoryVisual.Resource<Style>("PimSearchEntry"), Placeholder = "In diesem Bereich ist keine Suche verfügbar", IsEnabled = false, HeightRequest = 38, MinimumHeightRequest = 38, BackgroundColor = InventoryVisual.InputBackground, VerticalOptions = LayoutOptions.Center, AutomationId = "PimPersistentSearch" };
        var searchFrame = new Grid { AutomationId = "PimPersistentSearchHost", VerticalOptions = LayoutOptions.Center }; searchFrame.Add(search);
        statusHost.HorizontalOptions = LayoutOptions.End; statusHost.AutomationId = "PimStableActionHost";
        taskHost = InventoryManagementHeader.TaskFrame();
        // Columns are 240 and 58 wide, with 3 × 12 spacing; the rest is split 1:2. At a width of
        // 934, 934 − 298 − 36 = 600 remains, giving search 200 and badges 400.
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(240), new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(2, GridUnitType.Star)), new ColumnDefinition(58) },
            ColumnSpacing = 12, HeightRequest = 72
        };
        grid.Add(left);
        grid.Add(searchFrame, 1, 0);
        grid.Add(statusHost, 2, 0);
        grid.Add(taskHost, 3, 0);
        Content = grid;
    }

    /// <summary>
    /// Passes the button through InventoryVisual.Detach and makes the result the slot content,
    /// replacing any earlier button.
    /// </summary>
    public void SetTaskButton(ImageButton button) =>
        taskHost.Content = InventoryVisual.Detach(button);

    /// <summary>
    /// Calling with no badges clears the existing ones. Blank badge strings are skipped, and the
    /// subtitle is hidden when the detail is null or whitespace.
    /// </summary>
    public void Set(string heading, string? detail = null, params string[] badges)
    {
        title.Text = heading;
        subtitle.Text = detail;
        subtitle.IsVisible = !string.IsNullOrWhiteSpace(detail);
        statusHost.Clear();
        foreach (var badge in badges.Where(x => !string.IsNullOrWhiteSpace(x)))
            statusHost.Add(Badge(badge));
    }

    /// <summary>
    /// Pill-shaped badge: rounded border with corner radius 12 around a bold 12-pt label.
    /// </summary>
    private static Border Badge(string value) => new()
    {
        BackgroundColor = InventoryVisual.Color("PimInputBackground", "#FFFFFF"), Stroke = InventoryVisual.Color("PimBorder", "#D1D5DB"), StrokeThickness = 1,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 }, Padding = new Thickness(10, 4),
        Content = new Label { Text = value, FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = InventoryVisual.Color("PimTextPrimary", "#111827") }
    };
}

/// <summary>
/// Card whose Fields and Actions stacks are exposed for callers to fill. They appear in order below
/// the heading and divider, with actions aligned right.
/// </summary>
public sealed class InventorySection : Border
{
    public VerticalStackLayout Fields { get; }
    public HorizontalStackLayout Actions { get; }

    public InventorySection(string heading, string? hint = null)
    {
        Fields = new VerticalStackLayout { Spacing = 10 };
        Actions = new HorizontalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.End };
        BackgroundColor = InventoryVisual.Color("PimInputBackground", "#FFFFFF"); Stroke = InventoryVisual.Color("PimBorderLight", "#E5E7EB"); StrokeThickness = 1;
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 }; Padding = 14;
        var h = new Label { Text = heading, FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = InventoryVisual.Color("PimTextPrimary", "#111827") };
        var title = new VerticalStackLayout { Spacing = 2, Children = { h } };
        // The hint line is added only for non-blank text, so a heading-only card has no empty gap.
        if (!string.IsNullOrWhiteSpace(hint)) title.Add(new Label { Text = hint, FontSize = 11, TextColor = InventoryVisual.Color("PimTextSecondary", "#6B7280") });
        Content = new VerticalStackLayout { Spacing = 12, Children = { title, new BoxView { HeightRequest = 1, Color = InventoryVisual.Color("PimBorderLight", "#E5E7EB") }, Fields, Actions } };
    }
}

public sealed class InventoryFieldDisplay : Grid
{
    public InventoryFieldDisplay(string label, string value)
    {
        // Fixed 150-wide label column keeps the values aligned across stacked rows.
        ColumnDefinitions = new ColumnDefinitionCollection { new(150), new(GridLength.Star) };
        ColumnSpacing = 12;
        Add(new Label { Text = label, FontSize = 12, TextColor = InventoryVisual.Color("PimTextSecondary", "#6B7280") });
        // A blank or whitespace value is shown as a dash rather than an empty cell.
        var v = new Label { Text = string.IsNullOrWhiteSpace(value) ? "–" : value, FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = InventoryVisual.Color("PimTextPrimary", "#111827") };
        // The label stays in the default column 0; only the value is moved to column 1.
        Grid.SetColumn(v, 1);
        Children.Add(v);
    }
}

/// <summary>
/// Centered card with a bold title and a smaller secondary message, both centered horizontally.
/// </summary>
public sealed class InventoryEmptyState : Border
{
    public InventoryEmptyState(string title, string message)
    {
        BackgroundColor = InventoryVisual.Color("PimInputBackground", "#FFFFFF"); Stroke = InventoryVisual.Color("PimBorderLight", "#E5E7EB");
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 }; Padding = 24;
        Content = new VerticalStackLayout { Spacing = 4, HorizontalOptions = LayoutOptions.Center, Children =
        {
            new Label { Text = title, FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = InventoryVisual.Color("PimTextPrimary", "#111827"), HorizontalTextAlignment = TextAlignment.Center },
            new Label { Text = message, FontSize = 12, TextColor = InventoryVisual.Color("PimTextSecondary", "#6B7280"), HorizontalTextAlignment = TextAlignment.Center }
        }};
    }
}
