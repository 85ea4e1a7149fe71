/*
 * Builds two tabs of a youth fire brigade duty view in code: a read-only list of services, where
 * the selected entry opens a panel of assigned supervisors and members, and an event editor with a
 * list, create and update buttons and planning actions. Both builders read and write selection
 * fields shared with the rest of the class, so a rebuilt tab comes back with the same service or
 * event selected. Selection changes drive everything: picking a service redraws the detail pane,
 * and picking an event refills the form and decides whether saving creates or updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.PIM;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace FireDB.Views;

public partial class View_JFDienst : ContentView
{
    /// <summary>
    /// Two-column layout: the service list on the left, and on the right a host grid that is
    /// emptied and refilled on each selection change.
    /// </summary>
    private View BuildDienstteilnahmenContent()
    {
        // Star widths 1.65 and 3 split the free width about 35.5 to 64.5 percent, since 1.65 /
        // 4.65 ≈ 0.355.
        var root = new Grid
        {
            Padding = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1.65, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) }
            },
            ColumnSpacing = 12
        };

        // Starting SelectedItem from the stored field keeps the previous choice highlighted after
        // a rebuild, as long as it is one of the items in _dienstteilnahmen.
        var dienstList = new CollectionView
        {
            ItemsSource = _dienstteilnahmen,
            SelectionMode = SelectionMode.Single,
            SelectedItem = _selectedDienstteilnahme,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            EmptyView = new Label
            {
                Text = "Keine Jugendfeuerwehr-Dienste vorhanden.",
                TextColor = MutedText,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(8, 20)
            },
            ItemTemplate = new DataTemplate(() =>
            {
                var dateLabel = new Label { FontSize = 12, TextColor = MutedText };
                dateLabel.SetBinding(Label.TextProperty, nameof(JfDienstTeilnahmeDienstDto.AnzeigeDatum));
                var titleLabel = new Label
                {
                    FontSize = 15,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = PrimaryText,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                titleLabel.SetBinding(Label.TextProperty, nameof(JfDienstTeilnahmeDienstDto.betreff));
                var detailLabel = new Label
                {
                    FontSize = 12,
                    TextColor = MutedText,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                detailLabel.SetBinding(Label.TextProperty, nameof(JfDienstTeilnahmeDienstDto.AnzeigeDetails));
                var card = new Border
                {
                    BackgroundColor = Colors.White,
                    Stroke = BorderColor,
                    StrokeThickness = 1,
                    StrokeShape = new RoundRectangle { CornerRadius = 6 },
                    Padding = new Thickness(10, 8),
                    Margin = new Thickness(0, 0, 0, 8),
                    Content = new VerticalStackLayout
                    {
                        Spacing = 2,
                        Children = { dateLabel, titleLabel, detailLabel }
                    }
                };
                // CollectionView puts the template's root element into the "Selected" state of the
                // "CommonStates" group, so the highlight must be defined here on the card itself.
                // "Normal" has no setters, so leaving the selection brings back the card's own
                // white background and border.
                VisualStateManager.SetVisualStateGroups(card, new VisualStateGroupList
                {
                    new VisualStateGroup
                    {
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
                return card;
            })
        };
        // Holds at most one details card in column 1. It is cleared before each redraw so an old
        // card never stays beside a new one.
        var detailsHost = new Grid();

        // Redraws the right pane from _selectedDienstteilnahme rather than from an event argument,
        // so both the selection handler and the first build can call it.
        void ShowSelectedDetails()
        {
            detailsHost.Children.Clear();
            // A null selection, or one whose dienst_id is null or empty, leaves the pane blank
            // instead of showing a card for an unidentified service.
            if (_selectedDienstteilnahme is { dienst_id.Length: > 0 })
                detailsHost.Children.Add(BuildDienstteilnahmeDetails(_selectedDienstteilnahme));
        }

        dienstList.SelectionChanged += (_, e) =>
        {
            // Single selection yields at most one item. Clearing the selection gives null, which
            // blanks the pane through the check above.
            _selectedDienstteilnahme = e.CurrentSelection.FirstOrDefault() as JfDienstTeilnahmeDienstDto;
            ShowSelectedDetails();
        };

        root.Children.Add(Card(dienstList, 10));
        Grid.SetColumn(detailsHost, 1);
        root.Children.Add(detailsHost);
        // Called once before returning, so a service selected before a rebuild shows its details
        // at once without waiting for a selection event.
        ShowSelectedDetails();
        return root;
    }

    /// <summary>Details of one service: its date and details line, then its supervisors and youth members.</summary>
    private static View BuildDienstteilnahmeDetails(JfDienstTeilnahmeDienstDto item) => Card(new VerticalStackLayout
    {
        Spacing = 10,
        Children =
        {
            SectionTitle(item.betreff),
            new Label { Text = $"{item.AnzeigeDatum}  |  {item.AnzeigeDetails}", FontSize = 12, TextColor = MutedText },
            BuildTeilnahmePersonSection("Betreuer", item.betreuer),
            BuildTeilnahmePersonSection("JF-Mitglieder", item.jf_mitglieder)
        }
    }, 12);

    /// <summary>
    /// Returns a two-row grid: the title with the person count in the auto-sized row, and in the
    /// star row either a centred placeholder or a two-column card list. The list's Count is read
    /// directly, so it must not be null.
    /// </summary>
    private static View BuildTeilnahmePersonSection(string title, IReadOnlyList<JfDienstTeilnahmePersonDto> people)
    {
        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            },
            RowSpacing = 8
        };
        // The count goes into the title; for example, three supervisors give "Betreuer (3)".
        grid.Children.Add(SectionTitle($"{title} ({people.Count})"));
        // An empty list gets a text instead of a list; for the supervisors section this reads
        // "Keine Betreuer zugeordnet.".
        if (people.Count == 0)
        {
            var emptyLabel = new Label
            {
                Text = $"Keine {title} zugeordnet.",
                TextColor = MutedText,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            Grid.SetRow(emptyLabel, 1);
            grid.Children.Add(emptyLabel);
            return grid;
        }

        // Selection is off because the cards only display people. GridItemsLayout with span 2
        // places the cards two per row, 8 units apart.
        var list = new CollectionView
        {
            ItemsSource = people,
            SelectionMode = SelectionMode.None,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            ItemsLayout = new GridItemsLayout(2, ItemsLayoutOrientation.Vertical)
            {
                HorizontalItemSpacing = 8,
                VerticalItemSpacing = 8
            },
            ItemTemplate = new DataTemplate(() =>
            {
                var image = new Image
                {
                    WidthRequest = 46,
                    HeightRequest = 56,
                    Aspect = Aspect.AspectFill,
                    BackgroundColor = Color.FromArgb("#FFF7ED"),
                    VerticalOptions = LayoutOptions.Center
                };
                // The converter turns the profile picture's base64 text into an image source. The
                // pale background shows wherever no picture fills the 46 by 56 area.
                image.SetBinding(Image.SourceProperty, nameof(JfDienstTeilnahmePersonDto.profilbild_base64),
                    converter: new Base64ImageSourceConverter());

                var name = new Label
                {
                    FontSize = 12,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = PrimaryText,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                name.SetBinding(Label.TextProperty, nameof(JfDienstTeilnahmePersonDto.display_name));
                var function = new Label
                {
                    FontSize = 10,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = PrimaryText,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                function.SetBinding(Label.TextProperty, nameof(JfDienstTeilnahmePersonDto.rolle));
                var status = new Label
                {
                    FontSize = 10,
                    TextColor = MutedText,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                status.SetBinding(Label.TextProperty, nameof(JfDienstTeilnahmePersonDto.status));
                // The fixed 68-unit height keeps the cards in a row the same size. The 50-unit
                // first column leaves 4 units beside the 46-wide picture.
                var root = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(50) },
                        new ColumnDefinition { Width = GridLength.Star }
                    },
                    ColumnSpacing = 8,
                    HeightRequest = 68
                };
                root.Children.Add(image);
                var textStack = new VerticalStackLayout
                {
                    Spacing = 1,
                    VerticalOptions = LayoutOptions.Center,
                    Children = { name, function, status }
                };
                Grid.SetColumn(textStack, 1);
                root.Children.Add(textStack);
                return new Border
                {
                    BackgroundColor = Color.FromArgb("#FDE68A"),
                    Stroke = Color.FromArgb("#92400E"),
                    StrokeThickness = 1,
                    Padding = new Thickness(7, 6),
                    StrokeShape = new RoundRectangle { CornerRadius = 6 },
                    Content = root
                };
            })
        };
        Grid.SetRow(list, 1);
        grid.Children.Add(list);
        return grid;
    }

    /// <summary>
    /// Event form on top, with the event list and a button column below it. Fill moves a list item
    /// into the editor controls and records it in _selectedVeranstaltung, and the save handler
    /// reads the controls back into an update DTO for the store.
    /// </summary>
    private View BuildVeranstaltungenContent()
    {
        var betreff = EntryField();
        var gruppenart = new Picker { ItemsSource = new[] { "Jugendfeuerwehr", "Kinderfeuerwehr" }, SelectedIndex = 0 };
        var anzahl = EntryField();
        anzahl.Keyboard = Keyboard.Numeric;
        // These starting values are replaced at once by Fill below, which sets the date and times
        // from the loaded event or from the current time.
        var datum = new DatePicker { Date = DateTime.Today, Format = "dd.MM.yy" };
        var startZeit = new TimePicker { Time = TimeSpan.FromMinutes(1), Format = "HH:mm" };
        var endZeit = new TimePicker { Time = new TimeSpan(23, 59, 0), Format = "HH:mm" };
        var ort = new Picker { ItemsSource = new[] { "Wache", "Extern" }, SelectedIndex = 0 };

        // Loads one event into the controls, or resets them for a new one when item is null.
        // Setting _selectedVeranstaltung last keeps the form's content and the create-or-update
        // decision on save in step.
        void Fill(JfDienstVeranstaltungReadDto? item)
        {
            betreff.Text = item?.betreff;
            // Any value other than "Kinderfeuerwehr", in any letter case and including null, shows
            // "Jugendfeuerwehr". Ort below maps to "Wache" the same way unless it reads "Extern".
            gruppenart.SelectedItem = string.Equals(item?.gruppenart, "Kinderfeuerwehr", StringComparison.OrdinalIgnoreCase) ? "Kinderfeuerwehr" : "Jugendfeuerwehr";
            anzahl.Text = item?.anzahl_teilnehmer?.ToString();
            // A missing or unparsable date falls back to today.
            var day = TryParseDate(item?.datum, out var parsed) ? parsed : DateTime.Today;
            // Times are added to the day: start_time "18:30:00" gives that day at 18:30, and an
            // unparsable value gives midnight. A new event starts now and ends two hours later.
            // Only the time of day reaches the pickers.
            var start = item is null ? DateTime.Now : day + (TimeSpan.TryParse(item.start_time, out var ts) ? ts : TimeSpan.Zero);
            var end = item is null ? DateTime.Now.AddHours(2) : day + (TimeSpan.TryParse(item.end_time, out var te) ? te : TimeSpan.Zero);
            datum.Date = start.Date;
            startZeit.Time = start.TimeOfDay;
            endZeit.Time = end.TimeOfDay;
            ort.SelectedItem = string.Equals(item?.ort, "Extern", StringComparison.OrdinalIgnoreCase) ? "Extern" : "Wache";
            _selectedVeranstaltung = item;
        }

        // Runs before the list is built, so after a rebuild the form shows the previously selected
        // event, or the blank defaults if there was none.
        Fill(_selectedVeranstaltung);

        var eventList = new CollectionView
        {
            ItemsSource = _veranstaltungen,
            SelectionMode = SelectionMode.Single,
            SelectedItem = _selectedVeranstaltung,
            EmptyView = new Label
            {
                Text = "Keine Veranstaltungen angelegt.",
                TextColor = MutedText,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            },
            ItemTemplate = new DataTemplate(() => BuildVeranstaltungCard())
        };
        // Every selection change refills the form. This includes clearing the selection, which
        // resets the form as for a new event.
        eventList.SelectionChanged += (_, e) => Fill(e.CurrentSelection.FirstOrDefault() as JfDienstVeranstaltungReadDto);

        var newBtn = new Button { Text = "Neu", Style = TryGetStyle(StyleInlineButton), HorizontalOptions = LayoutOptions.Fill, HeightRequest = 44 };
        // Clearing SelectedItem can already trigger Fill(null) through the handler above. The
        // direct call makes sure the form is also reset when nothing was selected and no change
        // event fires.
        newBtn.Clicked += (_, _) => { eventList.SelectedItem = null; Fill(null); };
        var save = new Button { Text = "Speichern", Style = TryGetStyle(StyleActionPrimary), HorizontalOptions = LayoutOptions.Fill, HeightRequest = 44 };
        save.Clicked += async (_, _) =>
        {
            // Same fallback as in Fill: anything but "Extern" is sent as "Wache".
            var selectedOrt = string.Equals(ort.SelectedItem?.ToString(), "Extern", StringComparison.OrdinalIgnoreCase) ? "Extern" : "Wache";
            // The subject is trimmed and never null. An empty or non-numeric count becomes null,
            // so "12" gives 12 and "zwölf" gives null. The date is sent as yyyy-MM-dd and the
            // times as hh:mm:ss, so 18:30 becomes "18:30:00". For Wache the address is null; for
            // Extern the loaded event's address is passed on, and a new event has none.
            var dto = new JfDienstVeranstaltungUpdateDto
            {
                gruppenart = string.Equals(gruppenart.SelectedItem?.ToString(), "Kinderfeuerwehr", StringComparison.OrdinalIgnoreCase)
                    ? "Kinderfeuerwehr"
                    : "Jugendfeuerwehr",
                betreff = betreff.Text?.Trim() ?? "",
                anzahl_teilnehmer = int.TryParse(anzahl.Text, out var count) ? count : null,
                datum = (datum.Date ?? DateTime.Today).ToString("yyyy-MM-dd"),
                start_time = startZeit.Time?.ToString(@"hh\:mm\:ss"),
                end_time = endZeit.Time?.ToString(@"hh\:mm\:ss"),
                ort = selectedOrt,
                adresse = selectedOrt == "Wache" ? null : _selectedVeranstaltung?.adresse
            };
            // Create or update is decided by whether an event is currently loaded in the form.
            // After Neu, _selectedVeranstaltung is null, so the next save always posts a new event
            // even if the list still shows one highlighted. On failure the form keeps the user's input.
            try
            {
                // On success the returned DTO replaces the loaded event, so a second click on
                // Speichern updates the event just created instead of creating it again.
                _selectedVeranstaltung = _selectedVeranstaltung is null
                    ? await _store.CreateVeranstaltungAsync(dto)
                    : await _store.UpdateVeranstaltungAsync(_selectedVeranstaltung.veranstaltung_id, dto);
                // The reload runs only after the write succeeded; if it throws, the catch below
                // reports that too.
                await LoadAsync();
            }
            catch (Exception ex)
            {
                // Any exception from create, update or reload is shown as an alert with its
                // message, and nothing is retried.
                await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
            }
        };
        var fahrzeug = CreateActionButton("Fahrzeug planen");
        fahrzeug.Clicked += async (_, _) => await ShowFahrzeugOverlayAsync();
        var material = CreateActionButton("Material planen");
        material.Clicked += async (_, _) => await ShowMaterialOverlayAsync();

        var form = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            },
            ColumnSpacing = 12,
            RowSpacing = 8
        };
        // Twelve equal star columns. The first row's fields start at columns 0, 5 and 9 with
        // widths 5, 4 and 3, which together fill all twelve.
        for (var column = 0; column < 12; column++)
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        AddFormField(form, "Betreff", betreff, 0, 0, 5);
        AddFormField(form, "Gruppenart", gruppenart, 0, 5, 4);
        AddFormField(form, "Anzahl Teilnehmer", anzahl, 0, 9, 3);
        // Date, start, end and place share the second form row. The date column is sized to its
        // content, and the other three share the rest equally.
        var timeGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 4
        };
        AddFormField(timeGrid, "Datum", datum, 0, 0, 1);
        AddFormField(timeGrid, "Start-Zeit", startZeit, 0, 1, 1);
        AddFormField(timeGrid, "End-Zeit", endZeit, 0, 2, 1);
        AddFormField(timeGrid, "Ort", ort, 0, 3, 1);
        // Placed in row 1 and stretched over all twelve columns of the outer form grid.
        Grid.SetRow(timeGrid, 1);
        Grid.SetColumnSpan(timeGrid, 12);
        form.Children.Add(timeGrid);

        var buttons = new VerticalStackLayout { Spacing = 10, Children = { newBtn, save, fahrzeug, material } };
        // Stars 11 and 4 give the event list about 73 percent of the width (11 / 15) and the
        // buttons the rest.
        var rightGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(11, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) }
            },
            ColumnSpacing = 8
        };
        rightGrid.Children.Add(Card(eventList, 10));
        var buttonCard = Card(buttons, 12);
        Grid.SetColumn(buttonCard, 1);
        rightGrid.Children.Add(buttonCard);

        // The form takes the height it needs in the auto row, and the list and buttons fill the
        // remaining space below it.
        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            },
            RowSpacing = 10,
            Padding = new Thickness(8, 0, 0, 0)
        };
        grid.Children.Add(Card(form, 12));
        Grid.SetRow(rightGrid, 1);
        grid.Children.Add(rightGrid);
        return grid;
    }
}
