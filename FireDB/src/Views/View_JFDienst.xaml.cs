/*
 * Builds the JF-Dienst view's UI in code: a colour legend for the calendar, overlays that list one
 * day's calendar entries and show one entry's details, and a three-column member screen with a
 * list, a details pane and an actions pane. LoadAsync fetches all data from _store. It refills the
 * shared collections in a fixed sort order, keeps or drops earlier selections, and then calls
 * RenderContent. The member screen reads _mitglieder and sets _selectedMitglied, _mitgliedListe,
 * _detailsHost and _actionsHost, which RenderDetails then fills. Loading errors are shown in an
 * alert instead of being thrown.
 */
using FireDB.Models;
using FireDB.Services;
using FireDB.Helpers;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FireDB.Views;

public partial class View_JFDienst : ContentView
{
    /// <summary>
    /// Returns a card with one coloured box and label for each entry type; the three colours are
    /// fixed here and are not taken from the entries.
    /// </summary>
    private static View BuildKalenderLegende()
    {
        // Local helper for one legend entry: an 18 by 15 box in the given colour beside a 12pt
        // label, both centred vertically.
        View Item(Color color, string text) => new HorizontalStackLayout
        {
            Spacing = 6,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new BoxView { Color = color, WidthRequest = 18, HeightRequest = 15, VerticalOptions = LayoutOptions.Center },
                new Label { Text = text, FontSize = 12, TextColor = PrimaryText, VerticalTextAlignment = TextAlignment.Center }
            }
        };

        return Card(new HorizontalStackLayout
        {
            Spacing = 20,
            HorizontalOptions = LayoutOptions.Center,
            Children =
            {
                Item(Color.FromArgb("#3B82F6"), "Dienst"),
                Item(Color.FromArgb("#FACC15"), "Veranstaltung"),
                Item(Color.FromArgb("#22C55E"), "Lehrgang")
            }
        }, 8);
    }

    /// <summary>
    /// Requires at least one entry, because entries[0] is read directly. Only the first entry's
    /// AnzeigeDatum is shown as the header, so all entries are expected to share that date.
    /// </summary>
    private void ShowKalenderSelection(List<JfDienstKalenderEintragDto> entries)
    {
        var stack = new VerticalStackLayout { Spacing = 10 };
        stack.Children.Add(new Label { Text = entries[0].AnzeigeDatum, FontSize = 13, TextColor = MutedText });

        // Rows are ordered by start_time and then by betreff, so entries with the same start
        // appear alphabetically.
        foreach (var item in entries.OrderBy(x => x.start_time).ThenBy(x => x.betreff))
        {
            var entryBorder = new Border
            {
                BackgroundColor = Colors.White,
                Stroke = BorderColor,
                StrokeThickness = 1,
                Padding = new Thickness(10, 8),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
                Content = new VerticalStackLayout
                {
                    Spacing = 2,
                    Children =
                    {
                        new Label { Text = item.betreff, FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText },
                        new Label { Text = item.AnzeigeDetails, FontSize = 11, TextColor = MutedText }
                    }
                }
            };

            var tap = new TapGestureRecognizer();
            // Each handler captures its own item, because a foreach variable is new on every
            // iteration. Tapping a row opens that entry's detail overlay.
            tap.Tapped += (_, _) => ShowKalenderDetail(item);
            entryBorder.GestureRecognizers.Add(tap);
            stack.Children.Add(entryBorder);
        }

        ShowOverlay("Eintrag auswählen", stack, 540, 380);
    }

    private void ShowKalenderDetail(JfDienstKalenderEintragDto item)
    {
        var content = new VerticalStackLayout { Spacing = 8 };
        // Fields appear in this fixed order. A null participant count becomes null through
        // ?.ToString before it reaches Field.
        content.Children.Add(Field("Typ", item.eintrag_typ));
        content.Children.Add(Field("Eintrag-ID", item.eintrag_id));
        content.Children.Add(Field("Gruppenart", item.gruppenart));
        content.Children.Add(Field("Betreff", item.betreff));
        content.Children.Add(Field("Datum", item.AnzeigeDatum));
        content.Children.Add(Field("Start-Zeit", item.start_time));
        content.Children.Add(Field("End-Zeit", item.end_time));
        content.Children.Add(Field("Anzahl Teilnehmer", item.anzahl_teilnehmer?.ToString()));
        content.Children.Add(Field("Ort", item.ort));
        content.Children.Add(Field("Adresse", item.adresse));
        content.Children.Add(Field("Erstellt", DateDisplay.Format(item.created_at, true)));
        content.Children.Add(Field("Geändert", DateDisplay.Format(item.updated_at, true)));

        content.Children.Add(SectionTitle("Material"));
        // material and fahrzeuge are read with .Count directly, so they must not be null. An empty
        // list shows a placeholder label instead of rows.
        if (item.material.Count == 0)
        {
            content.Children.Add(new Label { Text = "Kein Material zugeordnet.", FontSize = 12, TextColor = MutedText });
        }
        else
        {
            foreach (var material in item.material)
            {
                // Each assigned item becomes one field, with its display text as the caption and
                // its time span as the value.
                content.Children.Add(Field(material.AnzeigeText, material.AnzeigeZeitraum));
            }
        }

        content.Children.Add(SectionTitle("Fahrzeuge"));
        if (item.fahrzeuge.Count == 0)
        {
            content.Children.Add(new Label { Text = "Kein Fahrzeug zugeordnet.", FontSize = 12, TextColor = MutedText });
        }
        else
        {
            foreach (var fahrzeug in item.fahrzeuge)
            {
                content.Children.Add(Field(fahrzeug.AnzeigeText, fahrzeug.AnzeigeZeitraum));
            }
        }

        // The overlay title is the entry's betreff.
        ShowOverlay(item.betreff, content, 640, 650);
    }

    /// <summary>
    /// Builds a 1:2:1 star grid of member list, details and actions.
    /// </summary>
    private View BuildMitgliederContent(bool betreuerOnly, string abteilungFilter)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            },
            ColumnSpacing = 8,
            Padding = new Thickness(8, 0, 0, 0)
        };

        // When betreuerOnly is true, members are kept only if funktion is "JF-Betreuer", ignoring
        // case, and abteilungFilter is not used. Otherwise members are kept whose abteilung
        // matches abteilungFilter, ignoring case; a null filter matches only a null abteilung.
        var visibleMitglieder = betreuerOnly
            ? _mitglieder.Where(x => string.Equals(x.funktion, "JF-Betreuer", StringComparison.OrdinalIgnoreCase)).ToList()
            : _mitglieder.Where(x => string.Equals(x.abteilung, abteilungFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        // The selection is kept only if its id is still in the filtered list. Example: with member
        // id 5 selected but in another department, the first visible member is selected instead,
        // or null if none match.
        if (_selectedMitglied == null || !visibleMitglieder.Any(x => x.mitglied_id == _selectedMitglied.mitglied_id))
        {
            _selectedMitglied = visibleMitglieder.FirstOrDefault();
        }

        _mitgliedListe = new CollectionView
        {
            ItemsSource = visibleMitglieder,
            SelectionMode = SelectionMode.Single,
            SelectedItem = visibleMitglieder.FirstOrDefault(x => x.mitglied_id == _selectedMitglied?.mitglied_id),
            EmptyView = new Label { Text = "Keine passenden Mitglieder vorhanden.", TextColor = MutedText, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center },
            ItemTemplate = new DataTemplate(() =>
            {
                var name = new Label { FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText };
                // These bindings use property names as strings, so renaming display_name or rolle
                // on the DTO breaks them without a compile error.
                name.SetBinding(Label.TextProperty, "display_name");

                var point = new Label { FontSize = 12, TextColor = MutedText };
                point.SetBinding(Label.TextProperty, "rolle");

                var border = new Border
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    Padding = new Thickness(10, 8),
                    Stroke = BorderColor,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
                    BackgroundColor = Colors.White,
                    Content = new VerticalStackLayout { Spacing = 2, Children = { name, point } }
                };

                VisualStateManager.SetVisualStateGroups(border, new VisualStateGroupList
                {
                    new VisualStateGroup
                    {
                        // The group and state names must be CommonStates, Normal and Selected for
                        // the CollectionView to switch a row's look on selection.
                        Name = "CommonStates",
                        States =
                        {
                            new VisualState { Name = "Normal" },
                            new VisualState
                            {
                                Name = "Selected",
                                Setters =
                                {
                                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = SelectedBackground },
                                    new Setter { Property = Border.StrokeProperty, Value = Color.FromArgb("#2563EB") }
                                }
                            }
                        }
                    }
                });

                return border;
            })
        };
        _mitgliedListe.SelectionChanged += (_, e) =>
        {
            // If the selection is cleared, this stores null and RenderDetails receives null.
            _selectedMitglied = e.CurrentSelection?.FirstOrDefault() as JfMitgliedReadDto;
            RenderDetails(_selectedMitglied, betreuerOnly);
        };

        var left = Card(_mitgliedListe, 10);
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        // New host grids are created on every build. RenderDetails runs last, at the end, so that
        // it writes into these new hosts.
        _detailsHost = new Grid();
        var middle = Card(_detailsHost, 12);
        Grid.SetColumn(middle, 1);
        grid.Children.Add(middle);

        _actionsHost = new Grid();
        var right = Card(_actionsHost, 12);
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);

        RenderDetails(_selectedMitglied, betreuerOnly);
        return grid;
    }

    private async Task LoadAsync()
    {
        try
        {
            // The six fetches run one after another. If any of them throws, control reaches the
            // catch before any collection is cleared, so the old data stays.
            var members = await _store.GetMitgliederAsync();
            var events = await _store.GetVeranstaltungenAsync();
            var services = await _store.GetDiensteAsync();
            var courses = await _store.GetLehrgaengeAsync();
            var participations = await _store.GetDienstteilnahmenAsync();
            var kalender = await _store.GetKalenderAsync(_currentMonth.Year, _currentMonth.Month);

            // Collections are cleared and refilled in place rather than replaced, so any views
            // bound to them keep the same instances. Members are sorted by nachname and then
            // vorname.
            _mitglieder.Clear();
            foreach (var item in members.OrderBy(x => x.nachname).ThenBy(x => x.vorname))
            {
                _mitglieder.Add(item);
            }

            _veranstaltungen.Clear();
            // Events, services, courses and participations are sorted newest datum first, then by
            // betreff.
            foreach (var item in events.OrderByDescending(x => x.datum).ThenBy(x => x.betreff))
            {
                _veranstaltungen.Add(item);
            }

            _dienste.Clear();
            foreach (var item in services.OrderByDescending(x => x.datum).ThenBy(x => x.betreff))
            {
                _dienste.Add(item);
            }

            _lehrgaenge.Clear();
            foreach (var item in courses.OrderByDescending(x => x.datum).ThenBy(x => x.betreff))
            {
                _lehrgaenge.Add(item);
            }

            // The id is saved before clearing. The selection is then restored to the new instance
            // with the same id, falls back to the first item, or becomes null when the list is
            // empty.
            var selectedParticipationId = _selectedDienstteilnahme?.dienst_id;
            _dienstteilnahmen.Clear();
            foreach (var item in participations.OrderByDescending(x => x.datum).ThenBy(x => x.betreff))
            {
                _dienstteilnahmen.Add(item);
            }

            _selectedDienstteilnahme = _dienstteilnahmen.FirstOrDefault(x => x.dienst_id == selectedParticipationId)
                ?? _dienstteilnahmen.FirstOrDefault();

            SetKalenderEintraege(kalender);

            // Fills the member selection only when it is null.
            _selectedMitglied ??= _mitglieder.FirstOrDefault();
            // A selected event, service or course whose id is gone after reloading is cleared to
            // null rather than moved to another item.
            if (_selectedVeranstaltung != null && !_veranstaltungen.Any(x => x.veranstaltung_id == _selectedVeranstaltung.veranstaltung_id))
            {
                _selectedVeranstaltung = null;
            }
            if (_selectedDienst != null && !_dienste.Any(x => x.dienst_id == _selectedDienst.dienst_id))
            {
                _selectedDienst = null;
            }
            if (_selectedLehrgang != null && !_lehrgaenge.Any(x => x.lehrgang_id == _selectedLehrgang.lehrgang_id))
            {
                _selectedLehrgang = null;
            }
            // Rendering runs only after every collection and selection has been updated.
            RenderContent();
        }
        catch (Exception ex)
        {
            // The exception message is shown with title JF-Dienst. An error thrown after the
            // clearing began leaves the collections partly refilled.
            await _mainPage.DisplayAlert("JF-Dienst", ex.Message, "OK");
        }
    }
}
