/*
 * Shows a list of member summaries in a fixed-size popup and lets the user pick an action for a
 * tapped member. The constructor copies the given members into an observable collection that the
 * list is bound to, so any removal from it updates the view. Tapping an entry opens an action
 * sheet: "Bearbeiten" closes the popup with that member as the result, and "Löschen" asks for
 * confirmation, deletes through the store and then drops the entry locally. The header button and
 * a tap outside the popup close it without a member.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Models;
using FireDB.Services;
using System.Collections.ObjectModel;
using System.Globalization;

namespace FireDB.Views.Popups;

public sealed class QuavivelMemberSearchPopup : Popup<QuavivelMemberSummaryDto>
{
    /// <summary>
    /// Store used only for deletes; the constructor rejects null so the delete path can rely on it.
    /// </summary>
    private readonly QuavivelMemberHttpStore _store;

    /// <summary>
    /// The list's item source. It is filled once in the constructor and only shrinks afterwards,
    /// when a delete succeeds.
    /// </summary>
    public ObservableCollection<QuavivelMemberSummaryDto> Mitglieder { get; } =
        new ObservableCollection<QuavivelMemberSummaryDto>();

    public QuavivelMemberSearchPopup(QuavivelMemberHttpStore store, IEnumerable<QuavivelMemberSummaryDto> mitglieder)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // The sequence is enumerated once. Passing null throws at this foreach.
        foreach (var item in mitglieder)
            Mitglieder.Add(item);

        // The view tree binds directly to Mitglieder, so it can be built before BindingContext is
        // set.
        Content = BuildContent();
        BindingContext = this;
        CanBeDismissedByTappingOutsideOfPopup = true;
    }

    private View BuildContent()
    {
        // Despite its variable name, this button only closes the popup, with null as the result.
        var bearbeitenButton = new Button
        {
            Text = "Schließen"
        };

        bearbeitenButton.Clicked += (_, _) =>
        {
            // Closing is queued on the popup's dispatcher, so the click handler returns before the
            // popup closes.
            Dispatcher.Dispatch(async () =>
            {
                await CloseAsync(null);
            });
        };

        var collectionView = new CollectionView
        {
            ItemsSource = Mitglieder,
            SelectionMode = SelectionMode.Single,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            EmptyView = new Label
            {
                Text = "Keine Mitglieder vorhanden.",
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            },
            ItemTemplate = new DataTemplate(() =>
            {
                var anzeigeName = new Label
                {
                    FontSize = 17,
                    FontAttributes = FontAttributes.Bold
                };
                // Each item template resolves this path against a QuavivelMemberSummaryDto.
                anzeigeName.SetBinding(Label.TextProperty, "DisplayName");

                var details = new Label
                {
                    FontSize = 12,
                    TextColor = Color.FromArgb("#5F6B7A")
                };
                // Path "." passes the whole item to the converter, which builds the secondary line
                // from several fields.
                details.SetBinding(Label.TextProperty, new Binding(
                    path: ".",
                    converter: new QuavivelMemberSummaryConverter()));

                var content = new Grid
                {
                    RowDefinitions =
                    {
                        new RowDefinition(),
                        new RowDefinition()
                    }
                };

                content.Add(anzeigeName, 0, 0);
                content.Add(details, 0, 1);

                return new Border
                {
                    Padding = 12,
                    Margin = new Thickness(0, 0, 0, 8),
                    StrokeThickness = 1,
                    Stroke = Color.FromArgb("#D6DAE0"),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                    {
                        CornerRadius = 8
                    },
                    Content = content
                };
            })
        };

        collectionView.SelectionChanged += OnSelectionChanged;

        var outerGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            },
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            RowSpacing = 12,
            ColumnSpacing = 12
        };

        outerGrid.Add(
            new Label
            {
                Text = "Mitglieder",
                FontSize = 18,
                FontAttributes = FontAttributes.Bold
            },
            0,
            0);

        outerGrid.Add(bearbeitenButton, 1, 0);

        // Row 1 spans both columns, so the list sits under both the title and the button.
        Grid.SetRow(collectionView, 1);
        Grid.SetColumnSpan(collectionView, 2);
        outerGrid.Children.Add(collectionView);

        // The fixed 460×540 size lets the star row give the list whatever space the header leaves.
        return new Border
        {
            Padding = 16,
            WidthRequest = 460,
            HeightRequest = 540,
            BackgroundColor = Colors.White,
            StrokeThickness = 1,
            Stroke = Color.FromArgb("#C8CDD5"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = 12
            },
            Content = outerGrid
        };
    }

    private async void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection lets the same member be tapped again. It raises SelectionChanged
        // a second time with an empty selection, and the null check below ends that call.
        if (sender is CollectionView collectionView)
            collectionView.SelectedItem = null;

        var selected = e.CurrentSelection?.FirstOrDefault() as QuavivelMemberSummaryDto;
        if (selected is null)
            return;

        // Uses the popup's own window first and falls back to the application's first window.
        // Without a page no dialog can be shown, so the tap is ignored.
        var page = Window?.Page
                   ?? Application.Current?.Windows?.FirstOrDefault()?.Page;

        if (page is null)
            return;

        // Returns the text of the chosen button, so the literals compared below must match these
        // arguments exactly. Cancelling gives "Abbrechen", which matches neither branch and ends
        // the method.
        var action = await page.DisplayActionSheet(
            "Aktion wählen",
            "Abbrechen",
            null,
            "Bearbeiten",
            "Löschen");

        // Editing happens after the popup closes, by the caller that receives the selected member
        // as the popup result.
        if (action == "Bearbeiten")
        {
            Dispatcher.Dispatch(async () =>
            {
                await CloseAsync(selected);
            });
            return;
        }

        if (action != "Löschen")
            return;

        var confirm = await page.DisplayAlert(
            "Löschen?",
            $"Mitglied \"{selected.DisplayName}\" wirklich löschen?",
            "Ja",
            "Nein");

        if (!confirm)
            return;

        // The entry is removed only when the store reports success. On false the list stays
        // unchanged and no message is shown.
        var success = await _store.DeleteAsync(selected.MitgliedId);
        if (success)
            Mitglieder.Remove(selected);
    }

}

/// <summary>
/// Builds the grey detail line by joining the non-blank values of Personalnummer, Dienstgrad and
/// Abteilung with " | ". For example, "123", null and "Zug 1" give "123 | Zug 1". If all three are
/// blank, or the value is not a summary, the result is an empty string.
/// </summary>
public sealed class QuavivelMemberSummaryConverter : IValueConverter
{
    public object Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        if (value is not QuavivelMemberSummaryDto item)
            return string.Empty;

        var parts = new[]
        {
            item.Personalnummer,
            item.Dienstgrad,
            item.Abteilung
        }
        .Where(x => !string.IsNullOrWhiteSpace(x));

        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Only one-way binding is supported, so conversion back always throws.
    /// </summary>
    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => throw new NotSupportedException();
}
