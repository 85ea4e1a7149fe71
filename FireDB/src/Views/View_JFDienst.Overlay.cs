/*
 * Builds in-code MAUI overlays for this view: a checklist dialog for assigning one member to
 * Jugendfeuerwehr duties, plus small helpers that build section titles, labeled fields, cards and
 * a course list. ShowOverlay wraps any content in a titled, scrollable, size-capped panel on a
 * dimmed host added to the main page's layout or RootGrid. CloseOverlay removes that host again.
 * The host and the layout it was added to are kept in _overlayHost and _overlayParent, and opening
 * a new overlay first closes the current one, so only one is shown at a time. The assignment
 * dialog loads duties and current assignments from _store and keeps card colors and checkbox
 * enablement in sync with the user's choices. Saving replaces the member's assignments, closes the
 * overlay and reloads the view through LoadAsync.
 */
using FireDB.Models;
using FireDB.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace FireDB.Views;

public partial class View_JFDienst : ContentView
{
    /// <summary>
    /// Shows every duty whose group type is Jugendfeuerwehr, with a checkbox for each, for one
    /// member. betreuerOnly shows the responsible column and makes the save send role "Betreuer"
    /// instead of "JF-Mitglied". Any failure while loading data is shown as an alert, and then no
    /// overlay opens.
    /// </summary>
    private async Task ShowDienstZuweisenOverlayAsync(JfMitgliedReadDto mitglied, bool betreuerOnly)
    {
        try
        {
            var dienste = await _store.GetDiensteAsync();
            // Matching on gruppenart ignores case. Duties are sorted newest date first, then by
            // start time and then by subject within the same date.
            var relevanteDienste = dienste
                .Where(x => string.Equals(x.gruppenart, "Jugendfeuerwehr", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.datum)
                .ThenBy(x => x.start_time)
                .ThenBy(x => x.betreff)
                .ToList();
            // A case-insensitive set, so a stored id that differs from the duty's id only in case
            // still pre-checks that duty.
            var assignedDienstIds = new HashSet<string>(await _store.GetMitgliedDienstIdsAsync(mitglied.mitglied_id), StringComparer.OrdinalIgnoreCase);
            // Both dictionaries are keyed by dienst_id. The save handler reads their checkbox
            // states to build the request, so they are the dialog's only record of the user's
            // choices.
            var checkboxes = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
            var responsibleCheckboxes = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
            var list = new VerticalStackLayout { Spacing = 8 };
            // With no matching duties, a hint label takes the place of the list, and the save
            // button further down stays disabled.
            if (relevanteDienste.Count == 0)
            {
                list.Children.Add(new Label
                {
                    Text = "Es sind noch keine Jugendfeuerwehr-Dienste vorhanden.",
                    TextColor = MutedText,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(8, 20)
                });
            }
            else
            {
                foreach (var dienst in relevanteDienste)
                {
                    var checkbox = new CheckBox
                    {
                        IsChecked = assignedDienstIds.Contains(dienst.dienst_id),
                        VerticalOptions = LayoutOptions.Center
                    };
                    checkboxes[dienst.dienst_id] = checkbox;
                    // Only the first entry in betreuer_zuordnungen counts as the responsible
                    // person. For example, if it belongs to another member, isOtherResponsible is
                    // true, this member's responsible box stays disabled and the label shows that
                    // person's name.
                    var existingResponsible = dienst.betreuer_zuordnungen.FirstOrDefault();
                    var isCurrentMemberResponsible = string.Equals(existingResponsible?.mitglied_id, mitglied.mitglied_id, StringComparison.OrdinalIgnoreCase);
                    var isOtherResponsible = existingResponsible is not null && !isCurrentMemberResponsible;
                    // Starts checked when the current member is that first responsible entry. It
                    // is enabled only in betreuer mode, when the duty itself is checked and nobody
                    // else is responsible.
                    var responsibleCheckbox = new CheckBox
                    {
                        IsChecked = isCurrentMemberResponsible,
                        IsEnabled = betreuerOnly && checkbox.IsChecked && !isOtherResponsible,
                        VerticalOptions = LayoutOptions.Center
                    };
                    responsibleCheckboxes[dienst.dienst_id] = responsibleCheckbox;
                    var card = new Grid
                    {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = GridLength.Auto },
                            new ColumnDefinition { Width = GridLength.Star },
                            new ColumnDefinition { Width = GridLength.Auto }
                        },
                        ColumnSpacing = 10
                    };
                    card.Children.Add(checkbox);
                    var text = new VerticalStackLayout { Spacing = 1 };
                    text.Children.Add(new Label { Text = dienst.betreff, FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText });
                    text.Children.Add(new Label
                    {
                        Text = string.Join("  |  ", new[] { dienst.AnzeigeDatum, dienst.Zeitraum, dienst.AnzeigeOrt }.Where(x => !string.IsNullOrWhiteSpace(x))),
                        FontSize = 12,
                        TextColor = MutedText
                    });
                    Grid.SetColumn(text, 1);
                    card.Children.Add(text);
                    var responsibleLayout = new HorizontalStackLayout
                    {
                        Spacing = 4,
                        IsVisible = betreuerOnly
                    };
                    responsibleLayout.Children.Add(responsibleCheckbox);
                    responsibleLayout.Children.Add(new Label
                    {
                        Text = isOtherResponsible ? "Verantwortlich: " + existingResponsible!.display_name : "Verantwortlicher",
                        FontSize = 12,
                        TextColor = isOtherResponsible ? MutedText : PrimaryText,
                        VerticalTextAlignment = TextAlignment.Center
                    });
                    Grid.SetColumn(responsibleLayout, 2);
                    card.Children.Add(responsibleLayout);
                    var border = new Border
                    {
                        BackgroundColor = assignedDienstIds.Contains(dienst.dienst_id) ? SelectedBackground : Colors.White,
                        Stroke = BorderColor,
                        StrokeThickness = 1,
                        Padding = new Thickness(10, 8),
                        StrokeShape = new RoundRectangle { CornerRadius = 6 },
                        Content = card
                    };
                    // Keeps the card background and the responsible box in step with the
                    // assignment box. Unchecking a duty also clears its responsible flag, so no
                    // responsibility is saved for a duty the member is not assigned to.
                    checkbox.CheckedChanged += (_, e) =>
                    {
                        border.BackgroundColor = e.Value ? SelectedBackground : Colors.White;
                        responsibleCheckbox.IsEnabled = betreuerOnly && e.Value && !isOtherResponsible;
                        if (!e.Value)
                        {
                            responsibleCheckbox.IsChecked = false;
                        }
                    };
                    var tap = new TapGestureRecognizer();
                    // Tapping the text area toggles the assignment checkbox, and that toggle fires
                    // the CheckedChanged handler above.
                    tap.Tapped += (_, _) =>
                    {
                        checkbox.IsChecked = !checkbox.IsChecked;
                    };
                    text.GestureRecognizers.Add(tap);
                    list.Children.Add(border);
                }
            }
            var save = new Button
            {
                Text = "Speichern",
                Style = TryGetStyle(StylePopupPrimary),
                IsEnabled = relevanteDienste.Count > 0
            };
            // The button is disabled while the request runs, which blocks double submission. It is
            // enabled again only when the store call throws.
            save.Clicked += async (_, _) =>
            {
                try
                {
                    save.IsEnabled = false;
                    // Sends every checked duty id, which replaces the member's existing
                    // participations as a whole, with status always "Zugeordnet". Outside betreuer
                    // mode the list of responsible ids is sent empty.
                    await _store.ReplaceMitgliedDienstteilnahmenAsync(mitglied.mitglied_id, new JfDienstTeilnahmeZuweisungDto
                    {
                        rolle = betreuerOnly ? "Betreuer" : "JF-Mitglied",
                        status = "Zugeordnet",
                        dienst_ids = checkboxes.Where(x => x.Value.IsChecked).Select(x => x.Key).ToList(),
                        verantwortlicher_dienst_ids = betreuerOnly ? responsibleCheckboxes.Where(x => x.Value.IsChecked).Select(x => x.Key).ToList() : []
                    });
                    // The overlay is closed before the reload, so the refreshed view is not left
                    // covered.
                    CloseOverlay();
                    await LoadAsync();
                }
                catch (Exception ex)
                {
                    save.IsEnabled = true;
                    await _mainPage.DisplayAlert("Dienst zuweisen", ex.Message, "OK");
                }
            };
            // 760 by 680 is only the requested size. ShowOverlay shrinks it to the space the page
            // allows.
            ShowOverlay("Dienst zuweisen - " + mitglied.display_name, list, 760, 680, save);
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Dienst zuweisen", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Returns a titled list of the member's courses. With no entries it returns a placeholder text
    /// instead of an empty collection. Each item is bound with ".", so the item itself supplies the
    /// label text.
    /// </summary>
    private static View BuildLehrgaengeList(JfMitgliedReadDto mitglied)
    {
        var stack = new VerticalStackLayout { Spacing = 8 };
        stack.Children.Add(SectionTitle("Lehrgänge"));
        if (mitglied.lehrgaenge.Count == 0)
        {
            stack.Children.Add(new Label { Text = "Keine Lehrgänge hinterlegt.", TextColor = MutedText, FontSize = 12 });
            return stack;
        }
        var collection = new CollectionView
        {
            ItemsSource = mitglied.lehrgaenge,
            SelectionMode = SelectionMode.None,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            ItemTemplate = new DataTemplate(() =>
            {
                var label = new Label { FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText, LineBreakMode = LineBreakMode.WordWrap };
                label.SetBinding(Label.TextProperty, ".");
                return new Border
                {
                    BackgroundColor = Colors.White,
                    Stroke = BorderColor,
                    StrokeThickness = 1,
                    Padding = new Thickness(8, 6),
                    Margin = new Thickness(0, 0, 0, 6),
                    StrokeShape = new RoundRectangle { CornerRadius = 6 },
                    Content = label
                };
            })
        };
        stack.Children.Add(collection);
        return stack;
    }

    private static Label SectionTitle(string text) => new()
    {
        Text = text,
        FontSize = 16,
        FontAttributes = FontAttributes.Bold,
        TextColor = PrimaryText,
        Margin = new Thickness(0, 4, 0, 0)
    };

    /// <summary>
    /// Stacks a small muted caption above a bold value. A null or blank value is shown as "-".
    /// </summary>
    private static View Field(string label, string value)
    {
        var stack = new VerticalStackLayout { Spacing = 1 };
        stack.Children.Add(new Label { Text = label, FontSize = 11, TextColor = MutedText });
        stack.Children.Add(new Label { Text = string.IsNullOrWhiteSpace(value) ? "-" : value, FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText });
        return stack;
    }

    /// <summary>
    /// Builds a bordered card with the person's name, type and contact entries. Each entry goes
    /// through Field, so empty ones read "-".
    /// </summary>
    private static View AngehoerigeCard(JfAngehoerigerReadDto person)
    {
        var stack = new VerticalStackLayout { Spacing = 4 };
        stack.Children.Add(new Label { Text = person.display_name, FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText });
        stack.Children.Add(Field("Art", person.art));
        stack.Children.Add(Field("Erreichbarkeit 1", person.erreichb1));
        stack.Children.Add(Field("Erreichbarkeit 2", person.erreichb2));
        stack.Children.Add(Field("Erreichbarkeit 4", person.erreichb4));
        stack.Children.Add(Field("Erreichbarkeit 5", person.erreichb5));
        return new Border
        {
            BackgroundColor = Colors.White,
            Stroke = BorderColor,
            StrokeThickness = 1,
            Padding = 10,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = stack
        };
    }

    private static Button CreateActionButton(string text) => new()
    {
        Text = text,
        Style = TryGetStyle(StyleActionPrimary),
        HorizontalOptions = LayoutOptions.Fill,
        HeightRequest = 44
    };

    private static Border Card(View content, double padding) => new()
    {
        Style = TryGetStyle(StyleWorkAreaBorder),
        Padding = padding,
        Content = content
    };

    /// <summary>
    /// Closes any open overlay first. Each dimension is the smaller of the requested size and the
    /// available size. For example, a requested width of 760 on a page 1000 wide gives min(760,
    /// 900) = 760. On a page 500 wide the limit is max(520, 450) = 520, so the width is 520.
    /// </summary>
    private void ShowOverlay(string title, View content, double width, double height, Button? primaryAction = null)
    {
        CloseOverlay();
        var overlayWidth = Math.Min(width, GetOverlayWidth());
        var overlayHeight = Math.Min(height, GetOverlayHeight());
        var close = new Button
        {
            Text = "Schliessen",
            Style = TryGetStyle(StyleInlineButton),
            HorizontalOptions = LayoutOptions.End
        };
        close.Clicked += (_, _) => CloseOverlay();
        var buttons = new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.End };
        buttons.Children.Add(close);
        if (primaryAction is not null) buttons.Children.Add(primaryAction);
        var panel = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto }
            },
            RowSpacing = 12
        };
        panel.Children.Add(SectionTitle(title));
        // Only the middle star row scrolls, so the title and the buttons stay visible however long
        // the content is.
        var scroll = new ScrollView { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Always };
        Grid.SetRow(scroll, 1);
        panel.Children.Add(scroll);
        Grid.SetRow(buttons, 2);
        panel.Children.Add(buttons);
        var border = new Border
        {
            BackgroundColor = Color.FromArgb("#FFF7ED"),
            Stroke = EventBorder,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = 16,
            WidthRequest = overlayWidth,
            MaximumWidthRequest = overlayWidth,
            HeightRequest = overlayHeight,
            MaximumHeightRequest = overlayHeight,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Content = panel
        };
        // A semi-transparent dark grid with ZIndex 90 dims everything behind the panel and keeps
        // the panel centered on top.
        _overlayHost = new Grid
        {
            BackgroundColor = Color.FromRgba(17, 24, 39, 130),
            Padding = new Thickness(24),
            ZIndex = 90,
            Children =
            {
                border
            }
        };
        // The parent is stored so that CloseOverlay removes the host from the same layout it was
        // added to.
        _overlayParent = GetOverlayParent();
        // In a Grid parent the host spans every row and column, so it covers the whole area.
        // Math.Max(1, ...) gives a span of 1 for grids that have no explicit definitions.
        if (_overlayParent is Grid overlayGrid)
        {
            Grid.SetRow(_overlayHost, 0);
            Grid.SetColumn(_overlayHost, 0);
            Grid.SetRowSpan(_overlayHost, Math.Max(1, overlayGrid.RowDefinitions.Count));
            Grid.SetColumnSpan(_overlayHost, Math.Max(1, overlayGrid.ColumnDefinitions.Count));
        }
        _overlayParent.Children.Add(_overlayHost);
    }

    /// <summary>
    /// With no overlay open, this only resets both fields. When no parent was stored, removal falls
    /// back to RootGrid.
    /// </summary>
    private void CloseOverlay()
    {
        if (_overlayHost is not null)
        {
            (_overlayParent ?? RootGrid).Children.Remove(_overlayHost);
        }

        _overlayHost = null;
        _overlayParent = null;
    }

    /// <summary>
    /// Prefers the main page's content, when it is a Layout, so the overlay covers the whole page.
    /// Otherwise it uses this view's RootGrid.
    /// </summary>
    private Layout GetOverlayParent()
    {
        return _mainPage.Content as Layout
               ?? RootGrid;
    }

    /// <summary>
    /// Uses the first width that is known: the main page, then the first window, then the display's
    /// pixel width divided by its density. It takes 90% of that, but never less than 520. For
    /// example, a page 800 wide gives 720.
    /// </summary>
    private double GetOverlayWidth()
    {
        if (_mainPage.Width > 0)
        {
            return Math.Max(520, _mainPage.Width * 0.9);
        }

        if (Application.Current?.Windows.FirstOrDefault()?.Width is > 0)
        {
            return Math.Max(520, Application.Current!.Windows.First().Width * 0.9);
        }

        var display = DeviceDisplay.MainDisplayInfo;
        return Math.Max(520, (display.Width / display.Density) * 0.9);
    }

    /// <summary>
    /// Follows the same fallback order as the width, using 86% and a floor of 420. For example, a
    /// page 600 high gives 516, and a page 400 high gives 420.
    /// </summary>
    private double GetOverlayHeight()
    {
        if (_mainPage.Height > 0)
        {
            return Math.Max(420, _mainPage.Height * 0.86);
        }

        if (Application.Current?.Windows.FirstOrDefault()?.Height is > 0)
        {
            return Math.Max(420, Application.Current!.Windows.First().Height * 0.86);
        }

        var display = DeviceDisplay.MainDisplayInfo;
        return Math.Max(420, (display.Height / display.Density) * 0.86);
    }
}
