/*
 * Shows a modal picker in which the user types a name or personnel number, and returns the tapped
 * organization member as the popup's result. On each text change, the previous pending search is
 * cancelled through the shared CancellationTokenSource and the shared results collection is
 * cleared. Queries shorter than two characters only get a hint; longer ones wait 350 ms before
 * calling SearchMembersAsync with a limit of 20. The CollectionView renders each hit with a detail
 * line from the converter, and a small extension places each child in its grid row.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Client.Api;
using FireDB.Shared.DTOs.Platform;
using System.Collections.ObjectModel;

namespace FireDB.Views.Popups;

/// <summary>
/// Searchable picker over organization members returned by the server.
/// The requested APP_ROLLE is only a preference used to order an already
/// returned result, never a local filter.
/// </summary>
public sealed class OrganizationMemberSearchPopup : Popup<QuavivelMemberLookupDto>
{
    private readonly PlatformOrganizationApiClient apiClient;
    private readonly string preferredRole;
    private readonly Label stateLabel;
    private readonly ObservableCollection<QuavivelMemberLookupDto> results = new();
    /// <summary>
    /// Token source of the newest search; it is replaced on every text change so only the latest
    /// query can fill the results list.
    /// </summary>
    private CancellationTokenSource? searchCancellation;

    public OrganizationMemberSearchPopup(
        PlatformOrganizationApiClient apiClient,
        string preferredRole)
    {
        this.apiClient = apiClient;
        this.preferredRole = preferredRole;
        // Tapping outside does not close the popup, so leaving without a member goes through the
        // cancel button.
        CanBeDismissedByTappingOutsideOfPopup = false;

        var search = new Entry
        {
            Placeholder = "Vorname, Nachname oder Personalnummer (mindestens 2 Zeichen)"
        };
        search.TextChanged += SearchChanged;

        stateLabel = new Label
        {
            Text = "Bitte einen Suchbegriff eingeben.",
            FontSize = 12,
            TextColor = Color.FromArgb("#5F6B7A")
        };

        var list = new CollectionView
        {
            ItemsSource = results,
            SelectionMode = SelectionMode.Single,
            EmptyView = new Label { Text = "Keine Treffer.", HorizontalOptions = LayoutOptions.Center },
            ItemTemplate = new DataTemplate(() =>
            {
                var name = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#111827")
                };
                name.SetBinding(Label.TextProperty, nameof(QuavivelMemberLookupDto.DisplayName));

                var detail = new Label { FontSize = 12, TextColor = Color.FromArgb("#5F6B7A") };
                // Binds to the whole item (".") so the converter can combine several member fields
                // into one line.
                detail.SetBinding(Label.TextProperty, new Binding(
                    ".",
                    converter: new OrganizationMemberDetailConverter(),
                    converterParameter: preferredRole));

                return new Border
                {
                    Padding = 10,
                    Margin = new Thickness(0, 0, 0, 6),
                    BackgroundColor = Color.FromArgb("#FFFFFF"),
                    Stroke = Color.FromArgb("#D6DAE0"),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                    Content = new VerticalStackLayout { Children = { name, detail } }
                };
            })
        };
        list.SelectionChanged += async (_, e) =>
        {
            if (e.CurrentSelection.FirstOrDefault() is QuavivelMemberLookupDto selected)
            {
                await CloseAsync(selected);
            }
            // Clearing the selection lets the same member be tapped again; this re-raises
            // SelectionChanged with an empty selection, which the pattern check above ignores.
            list.SelectedItem = null;
        };

        var cancel = new Button { Text = "Abbrechen" };
        // Closes with a null result, forced past nullability, so callers see null as "no member
        // chosen".
        cancel.Clicked += async (_, _) => await CloseAsync(null!);

        Content = new Border
        {
            WidthRequest = 620,
            HeightRequest = 560,
            Padding = 16,
            BackgroundColor = Color.FromArgb("#F4F7FA"),
            Stroke = Color.FromArgb("#C8CDD5"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            Content = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto)
                },
                RowSpacing = 10,
                Children =
                {
                    new Label
                    {
                        Text = $"QUAVIVEL-Mitglied für {preferredRole} auswählen",
                        FontSize = 19,
                        FontAttributes = FontAttributes.Bold
                    },
                    search.WithGridRow(1),
                    stateLabel.WithGridRow(2),
                    list.WithGridRow(3),
                    cancel.WithGridRow(4)
                }
            }
        };
    }

    /// <summary>
    /// This is async void because it is an event handler, so every exception is caught inside
    /// rather than allowed to escape.
    /// </summary>
    private async void SearchChanged(object? sender, TextChangedEventArgs e)
    {
        // Cancelling the old source makes an earlier call that is still awaiting the delay or the
        // API throw OperationCanceledException, so it never writes stale hits.
        searchCancellation?.Cancel();
        searchCancellation?.Dispose();
        searchCancellation = new CancellationTokenSource();
        var token = searchCancellation.Token;
        var query = (e.NewTextValue ?? string.Empty).Trim();
        // The list is cleared even for too-short queries, so old hits never stay next to the hint
        // text.
        results.Clear();

        // Length is checked after trimming, so " a " becomes "a" with length 1 and sends no
        // request.
        if (query.Length < 2)
        {
            stateLabel.Text = "Mindestens 2 Zeichen eingeben.";
            return;
        }

        try
        {
            stateLabel.Text = "Suche läuft …";
            // Debounce: typing "Mül" quickly starts three handlers, the first two are cancelled
            // during this wait, and only the last reaches the server.
            await Task.Delay(350, token);
            var foundMembers = await apiClient.SearchMembersAsync(query, 20, token);
            // Members whose role matches come first, because true sorts before false when
            // descending, and names sort within each group. With preferredRole "Admin", "Zeller"
            // with role "admin" lists before "Adam" with another role.
            foreach (var item in foundMembers
                .OrderByDescending(x => string.Equals(x.AppRole, preferredRole, StringComparison.OrdinalIgnoreCase))
                .ThenBy(x => x.DisplayName))
            {
                results.Add(item);
            }

            stateLabel.Text = $"{foundMembers.Count} Treffer · passende APP_ROLLE wird bevorzugt, aber nicht erzwungen.";
        }
        catch (OperationCanceledException)
        {
            // A newer query superseded this one.
        }
        catch (Exception ex)
        {
            // Failures other than cancellation show the exception message; the list was cleared at
            // the start of this call.
            stateLabel.Text = "Suche fehlgeschlagen: " + ex.Message;
        }
    }
}

internal static class OrganizationSearchGridExtensions
{
    /// <summary>
    /// Sets the attached Grid.Row and returns the same view, so it can be used inline in a
    /// collection initializer.
    /// </summary>
    internal static T WithGridRow<T>(this T view, int row) where T : View
    {
        Grid.SetRow(view, row);
        return view;
    }
}

internal sealed class OrganizationMemberDetailConverter : IValueConverter
{
    /// <summary>
    /// Joins the non-blank fields with " · " in a fixed order: organization, personnel number,
    /// role, inactive marker. Org "Wache 1", number "42" and an inactive member give "Wache 1 ·
    /// Personal-Nr. 42 · nicht mehr aktiv".
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not QuavivelMemberLookupDto member)
        {
            return string.Empty;
        }

        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(member.OrganizationLabel))
        {
            parts.Add(member.OrganizationLabel!);
        }

        if (!string.IsNullOrWhiteSpace(member.PersonalNumber))
        {
            parts.Add("Personal-Nr. " + member.PersonalNumber);
        }

        if (!string.IsNullOrWhiteSpace(member.AppRole))
        {
            parts.Add("APP_ROLLE: " + member.AppRole);
        }

        if (!member.IsActive)
        {
            parts.Add("nicht mehr aktiv");
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The converter is display-only, so converting back throws.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
