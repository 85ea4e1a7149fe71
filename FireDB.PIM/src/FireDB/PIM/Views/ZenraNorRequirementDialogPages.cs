/*
 * Shows a full-screen modal picker that filters a fixed list as the user types, plus fluent
 * helpers for placing views in grid rows and columns. SelectAsync pushes the page inside a
 * NavigationPage and awaits a TaskCompletionSource. Finish resolves it only after the page has
 * been popped.
 */
namespace FireDB.PIM.Views;

/// <summary>
/// Layout-Bausteine für die Bedarfsdialoge: Grid mit explizitem Zeilen- und Spaltenindex.
/// </summary>
internal static class RequirementDialogLayoutExtensions
{
    public static Grid Tap(this Grid grid, Action<Grid> configure)
    {
        configure(grid);
        return grid;
    }

    /// <summary>
    /// Each child's column becomes its position in Children: the first child goes to column 0, the
    /// third to column 2. Children added after this call are not placed unless it runs again.
    /// </summary>
    public static Grid Columns(this Grid grid)
    {
        for (var index = 0; index < grid.Children.Count; index++)
            Grid.SetColumn((BindableObject)grid.Children[index], index);
        return grid;
    }

    public static T AtRow<T>(this T view, int row) where T : View
    {
        Grid.SetRow(view, row);
        return view;
    }
}

/// <summary>Vollbild-Auswahl mit Suchfeld.</summary>
internal sealed class SearchSelectionPage<T> : ContentPage where T : class
{
    private readonly Entry search = new()
    {
        Placeholder = "Suchen …",
        BackgroundColor = Colors.White
    };

    private readonly VerticalStackLayout results = new() { Spacing = 4 };
    private readonly IReadOnlyList<T> values;
    private readonly Func<T, string> label;
    /// <summary>
    /// SelectAsync's caller awaits this task, so it completes only once Finish has closed the page.
    /// </summary>
    private readonly TaskCompletionSource<T> completion = new();
    private readonly bool optional;
    private bool finishing;

    private SearchSelectionPage(
        string title,
        IReadOnlyList<T> values,
        Func<T, string> label,
        bool optional)
    {
        Title = title;
        this.values = values;
        this.label = label;
        this.optional = optional;

        // Every keystroke rebuilds the list from the full value set, so deleting text brings
        // earlier entries back.
        search.TextChanged += (_, _) => Render();

        var clear = FireDB.PIM.Controls.InventoryVisual.Action(
            optional ? "Nicht festlegen" : "Abbrechen", false, false);
        // The result is null in both modes; only the button label depends on optional.
        clear.Clicked += async (_, _) => await Finish(null!);

        Content = new Grid
        {
            Padding = 16,
            RowDefinitions =
            {
                new RowDefinition(64),
                new RowDefinition(GridLength.Star),
                new RowDefinition(60)
            },
            Children =
            {
                search,
                new ScrollView { Content = results }.AtRow(1),
                new HorizontalStackLayout
                {
                    HorizontalOptions = LayoutOptions.End,
                    Children = { clear }
                }.AtRow(2)
            }
        };
        // The first render has an empty query, so it shows the first 50 values unfiltered.
        Render();
    }

    public static async Task<T> SelectAsync(
        Page owner,
        string title,
        IReadOnlyList<T> values,
        Func<T, string> label,
        bool optional = false)
    {
        var page = new SearchSelectionPage<T>(title, values, label, optional);
        await owner.Navigation.PushModalAsync(new NavigationPage(page));
        return await page.completion.Task;
    }

    private void Render()
    {
        results.Clear();
        var query = search.Text?.Trim() ?? "";
        // The match is a case-insensitive substring test on the label under the current culture,
        // capped at 50 buttons. For example, the query " pump " is trimmed to "pump" and matches
        // "Feuerlöschpumpe".
        foreach (var item in values
            .Where(x => query.Length == 0 || label(x).Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .Take(50))
        {
            var button = FireDB.PIM.Controls.InventoryVisual.Action(label(item), false, false);
            button.HorizontalOptions = LayoutOptions.Fill;
            button.Clicked += async (_, _) => await Finish(item);
            results.Add(button);
        }
        // Also shown when values itself is empty.
        if (results.Count == 0)
            results.Add(new Label { Text = "Keine passenden Einträge." });
    }

    private async Task Finish(T value)
    {
        // A second tap while the first one is still closing the page is ignored.
        if (finishing)
            return;
        finishing = true;
        // The result is set only after the pop, so the awaiting caller continues with the modal
        // already gone.
        await Navigation.PopModalAsync();
        completion.TrySetResult(value);
    }
}
