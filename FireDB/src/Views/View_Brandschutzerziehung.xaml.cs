/*
 * Builds a screen with a month calendar of events, a read-only list of the same events and a
 * footer of buttons that open overlays. The constructor builds the layout right away, and data is
 * loaded only when the Loaded event fires: first the educators, then the events for
 * `_currentMonth`. `_veranstaltungen` is shared state. The side list is bound to it, and
 * `RenderCalendar` copies it into the calendar after every reload. Changing the calendar month
 * updates `_currentMonth` and reloads only the events; tapping a day opens either an editor or a
 * picker overlay.
 */
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Services;
using FireDB.Views.Controls;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System.Collections.ObjectModel;

namespace FireDB.Views;

public partial class View_Brandschutzerziehung : ContentView
{
    private const string StyleWorkAreaBorder = "QuavivelWorkAreaBorder";
    private const string StyleActionPrimary = "QuavivelActionButtonPrimary";
    private const string StylePopupPrimary = "QuavivelPopupActionPrimary";
    private const string StylePopupSecondary = "QuavivelPopupActionSecondary";
    /// <summary>
    /// Width handed to `ShowOverlay` for the educator card overlay, which is wider than the picker
    /// overlay (520).
    /// </summary>
    private const double MemberCardPopupWidth = 1160;
    /// <summary>
    /// Fixed height request for the educator card list inside that overlay.
    /// </summary>
    private const double MemberCardListHeight = 430;

    private readonly MainPage _mainPage;
    private readonly BrandschutzerziehungStore _store;
    private readonly MaterialVerleihStore _materialStore;
    private readonly FahrzeugeHttpStore _fahrzeugStore;
    /// <summary>
    /// Filled by `LoadErzieherAsync` in surname-then-first-name order and bound as the item source
    /// of the educator overlay.
    /// </summary>
    private readonly ObservableCollection<BrandschutzerziehungErzieherDto> _erzieher = [];
    /// <summary>
    /// The side list binds to this collection directly, so it is cleared and refilled in place
    /// rather than replaced. Replacing it would leave the binding on the old instance.
    /// </summary>
    private readonly ObservableCollection<BrandschutzerziehungVeranstaltungReadDto> _veranstaltungen = [];
    /// <summary>
    /// Ids that differ only in letter case count as the same entry, because of the ordinal
    /// ignore-case comparer.
    /// </summary>
    private readonly HashSet<string> _selectedErzieherIds = new(StringComparer.OrdinalIgnoreCase);
    private EventMonthCalendarView? _calendarView;
    /// <summary>
    /// Always the first day of a month; only its Year and Month reach the store and the calendar.
    /// </summary>
    private DateTime _currentMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private Grid? _overlay;
    private Layout? _overlayHost;

    /// <summary>
    /// Resolves all three stores from the service helper; every overload ends in the four-argument
    /// constructor.
    /// </summary>
    public View_Brandschutzerziehung(MainPage mainPage)
        : this(
            mainPage,
            ServiceHelper.GetRequiredService<BrandschutzerziehungStore>(),
            ServiceHelper.GetRequiredService<MaterialVerleihStore>(),
            ServiceHelper.GetRequiredService<FahrzeugeHttpStore>())
    {
    }

    /// <summary>
    /// Each shorter overload resolves only the stores its caller did not pass.
    /// </summary>
    public View_Brandschutzerziehung(MainPage mainPage, BrandschutzerziehungStore store)
        : this(mainPage, store, ServiceHelper.GetRequiredService<MaterialVerleihStore>(), ServiceHelper.GetRequiredService<FahrzeugeHttpStore>())
    {
    }

    public View_Brandschutzerziehung(MainPage mainPage, BrandschutzerziehungStore store, MaterialVerleihStore materialStore)
        : this(mainPage, store, materialStore, ServiceHelper.GetRequiredService<FahrzeugeHttpStore>())
    {
    }

    public View_Brandschutzerziehung(MainPage mainPage, BrandschutzerziehungStore store, MaterialVerleihStore materialStore, FahrzeugeHttpStore fahrzeugStore)
    {
        // Must run first so that `RootGrid` from the XAML exists before `BuildShell` rewrites it.
        InitializeComponent();
        _mainPage = mainPage ?? throw new ArgumentNullException(nameof(mainPage));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _materialStore = materialStore ?? throw new ArgumentNullException(nameof(materialStore));
        _fahrzeugStore = fahrzeugStore ?? throw new ArgumentNullException(nameof(fahrzeugStore));

        // The shell is built before any data arrives, so the calendar first shows an empty month.
        BuildShell();
        // `LoadAsync` catches its own exceptions, so nothing escapes this async lambda. If Loaded
        // fires again, the data is reloaded, and the Clear calls keep the collections from
        // doubling.
        Loaded += async (_, _) => await LoadAsync();
    }

    private void BuildShell()
    {
        // Removes whatever the XAML put into `RootGrid`, so the code-built layout is the only
        // content.
        RootGrid.Children.Clear();
        RootGrid.RowDefinitions.Clear();
        RootGrid.ColumnDefinitions.Clear();

        // Row 0 (star) holds the calendar and the list and takes the free height; row 1 (auto)
        // holds the footer.
        var layout = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition{ Height = GridLength.Star },
                new RowDefinition{ Height = GridLength.Auto }
            },
            RowSpacing = 12,
            Padding = new Thickness(10, 8),
            BackgroundColor = Colors.Transparent
        };

        _calendarView = new EventMonthCalendarView
        {
            CurrentMonth = _currentMonth,
            HorizontalOptions = LayoutOptions.Center
        };
        // `_currentMonth` is set before the reload because `LoadVeranstaltungenAsync` reads it to
        // choose which month to fetch.
        _calendarView.MonthChanged += async month =>
        {
            _currentMonth = month;
            // This reload runs outside LoadAsync's try/catch, so it catches a failing store call
            // itself and shows an alert.
            try
            {
                await LoadVeranstaltungenAsync();
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Brandschutzerziehung", ex.Message, "OK");
            }
        };
        _calendarView.DayEventsSelected += selected =>
        {
            // Only payloads that are event DTOs are kept. With zero events neither branch runs, so
            // tapping an empty day does nothing.
            var events = selected.Select(x => x.Payload).OfType<BrandschutzerziehungVeranstaltungReadDto>().ToList();
            if (events.Count == 1)
            {
                ShowVeranstaltungEditor(events[0]);
            }
            else if (events.Count > 1)
            {
                ShowVeranstaltungSelectionOverlay(events);
            }
        };

        // The calendar column takes the remaining width (1.8 star), and the event list gets a
        // fixed 380 units on the right.
        var body = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition{ Width = new GridLength(1.8, GridUnitType.Star) },
                new ColumnDefinition{ Width = new GridLength(380) }
            },
            ColumnSpacing = 12
        };
        body.Children.Add(Card(_calendarView, 12));

        var rightList = Card(BuildVeranstaltungReadOnlyList(), 10);
        Grid.SetColumn(rightList, 1);
        body.Children.Add(rightList);
        layout.Children.Add(body);

        var footer = new HorizontalStackLayout
        {
            Spacing = 12,
            HorizontalOptions = LayoutOptions.Center,
            Padding = new Thickness(0, 0, 0, 4),
            Children =
            {
                CreateFooterButton("Erzieher", ShowErzieherOverlay),
                CreateFooterButton("Veranstaltungen", ShowVeranstaltungOverlay),
                CreateFooterButton("Material", ShowMaterialOverlay),
                CreateFooterButton("Unterlagen", ShowUnterlagenOverlay),
                CreateFooterButton("Fahrzeug", ShowFahrzeugOverlay)
            }
        };
        var footerArea = Card(footer, 10);
        Grid.SetRow(footerArea, 1);
        layout.Children.Add(footerArea);
        RootGrid.Children.Add(layout);

        // Runs while `_veranstaltungen` is still empty, so only the month grid of `_currentMonth`
        // is shown.
        RenderCalendar();
    }

    private async Task LoadAsync()
    {
        try
        {
            // Runs in sequence, so if loading the educators throws, the events are not requested
            // and a single alert shows the message.
            await LoadErzieherAsync();
            await LoadVeranstaltungenAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Brandschutzerziehung", ex.Message, "OK");
        }
    }

    private async Task LoadErzieherAsync()
    {
        // The await comes before Clear, so the old entries stay visible until the new data has
        // arrived.
        var erzieher = await _store.GetErzieherAsync();
        _erzieher.Clear();
        foreach (var item in erzieher.OrderBy(x => x.nachname).ThenBy(x => x.vorname))
        {
            _erzieher.Add(item);
        }
    }

    private async Task LoadVeranstaltungenAsync()
    {
        // Only the month in `_currentMonth` is requested. The list is sorted by the raw `datum`
        // string, then by `betreff`.
        var veranstaltungen = await _store.GetVeranstaltungenAsync(_currentMonth.Year, _currentMonth.Month);
        _veranstaltungen.Clear();
        foreach (var item in veranstaltungen.OrderBy(x => x.datum).ThenBy(x => x.betreff))
        {
            _veranstaltungen.Add(item);
        }

        // The calendar is refreshed here, so every path that reloads events also updates the
        // calendar.
        RenderCalendar();
    }

    private void RenderCalendar()
    {
        // `BuildShell` sets `_calendarView`, so this guard only matters if the method is called
        // before that.
        if (_calendarView is null)
        {
            return;
        }

        _calendarView.CurrentMonth = _currentMonth;
        // Events whose `datum` cannot be parsed are left off the calendar but stay in the side
        // list. Parsing uses the current culture both in the filter and in `DateTime.Parse`.
        _calendarView.SetEvents(_veranstaltungen
            .Where(x => TryParseDate(x.datum, out _))
            .Select(x => new CalendarEventItem(
                x.veranstaltung_id,
                DateTime.Parse(x.datum),
                x.betreff,
                x,
                CalendarEventBand.None)));
    }

    private static bool TryParseDate(string value, out DateTime date)
    {
        return DateTime.TryParse(value, out date);
    }

    private View BuildVeranstaltungReadOnlyList()
    {
        // Shares `_veranstaltungen` with the calendar; selection is off, so the list only
        // displays.
        var list = new CollectionView
        {
            ItemsSource = _veranstaltungen,
            SelectionMode = SelectionMode.None,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            EmptyView = EmptyLabel("Keine Veranstaltungen im aktuellen Monat."),
            ItemTemplate = new DataTemplate(() =>
            {
                var datum = new Label { FontSize = 11, TextColor = MutedText };
                // Shows the DTO's `AnzeigeDatum` text rather than the raw `datum` string.
                datum.SetBinding(Label.TextProperty, nameof(BrandschutzerziehungVeranstaltungReadDto.AnzeigeDatum));

                var betreff = new Label
                {
                    FontSize = 13,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = PrimaryText,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                betreff.SetBinding(Label.TextProperty, nameof(BrandschutzerziehungVeranstaltungReadDto.betreff));

                var materialTemplate = new DataTemplate(() =>
                {
                    var materialBinding = new Label
                    {
                        FontSize = 11,
                        TextColor = Color.FromArgb("#374151"),
                        LineBreakMode = LineBreakMode.TailTruncation
                    };
                    // Binds by the literal property name `AnzeigeText` on each item. An item whose
                    // text is "Beamer" would show as "- Beamer".
                    materialBinding.SetBinding(Label.TextProperty, "AnzeigeText", stringFormat: "- {0}");
                    return materialBinding;
                });

                var materialList = new VerticalStackLayout
                {
                    Spacing = 1,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                BindableLayout.SetItemTemplate(materialList, materialTemplate);
                // Each event card lists its own material loans; when the sub-collection is empty,
                // the stack simply stays empty.
                materialList.SetBinding(BindableLayout.ItemsSourceProperty, nameof(BrandschutzerziehungVeranstaltungReadDto.material_ausleihen));

                var unterlagenTemplate = new DataTemplate(() =>
                {
                    var unterlagenBinding = new Label
                    {
                        FontSize = 11,
                        TextColor = Color.FromArgb("#374151"),
                        LineBreakMode = LineBreakMode.TailTruncation
                    };
                    // Same "- {0}" line format as the material rows, here for the event's
                    // documents.
                    unterlagenBinding.SetBinding(Label.TextProperty, "AnzeigeText", stringFormat: "- {0}");
                    return unterlagenBinding;
                });

                var unterlagenList = new VerticalStackLayout
                {
                    Spacing = 1,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                BindableLayout.SetItemTemplate(unterlagenList, unterlagenTemplate);
                unterlagenList.SetBinding(BindableLayout.ItemsSourceProperty, nameof(BrandschutzerziehungVeranstaltungReadDto.unterlagen));

                var fahrzeugTemplate = new DataTemplate(() =>
                {
                    var fahrzeugBinding = new Label
                    {
                        FontSize = 11,
                        TextColor = Color.FromArgb("#374151"),
                        LineBreakMode = LineBreakMode.TailTruncation
                    };
                    // Same line format again, here for vehicle reservations.
                    fahrzeugBinding.SetBinding(Label.TextProperty, "AnzeigeText", stringFormat: "- {0}");
                    return fahrzeugBinding;
                });

                var fahrzeugList = new VerticalStackLayout
                {
                    Spacing = 1,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                BindableLayout.SetItemTemplate(fahrzeugList, fahrzeugTemplate);
                fahrzeugList.SetBinding(BindableLayout.ItemsSourceProperty, nameof(BrandschutzerziehungVeranstaltungReadDto.fahrzeug_reservierungen));

                return new Border
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    Stroke = BorderColor,
                    StrokeThickness = 1,
                    BackgroundColor = Colors.White,
                    Padding = new Thickness(9, 7),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
                    Content = new VerticalStackLayout
                    {
                        Spacing = 2,
                        Children = { datum, betreff, materialList, unterlagenList, fahrzeugList }
                    }
                };
            })
        };

        // The list goes in row 1 (star) so it fills the height under the auto-sized title in row
        // 0.
        Grid.SetRow(list, 1);
        return new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            },
            RowSpacing = 8,
            Children =
            {
                SectionTitle("Veranstaltungen"),
                list
            }
        };
    }

    /// <summary>
    /// Called only when a day has more than one event, so `events[0]` exists. All entries come from
    /// the same day, so its date serves as the header.
    /// </summary>
    private void ShowVeranstaltungSelectionOverlay(List<BrandschutzerziehungVeranstaltungReadDto> events)
    {
        var content = new VerticalStackLayout { Spacing = 10 };
        content.Children.Add(new Label
        {
            Text = events[0].AnzeigeDatum,
            FontSize = 13,
            TextColor = MutedText
        });

        // Sorted by subject for display, regardless of the store's order.
        foreach (var item in events.OrderBy(x => x.betreff))
        {
            var title = new Label
            {
                Text = item.betreff,
                FontSize = 15,
                FontAttributes = FontAttributes.Bold,
                TextColor = PrimaryText,
                VerticalTextAlignment = TextAlignment.Center
            };
            var row = new Border
            {
                BackgroundColor = Colors.White,
                Stroke = BorderColor,
                StrokeThickness = 1,
                Padding = new Thickness(10, 8),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
                Content = title
            };

            var tap = new TapGestureRecognizer();
            // Each iteration's foreach variable is a fresh one, so every row opens its own event
            // in the editor.
            tap.Tapped += (_, _) => ShowVeranstaltungEditor(item);
            row.GestureRecognizers.Add(tap);
            content.Children.Add(row);
        }

        // There is no primary action; the overlay only offers the cancel button, and tapping a row
        // is how an event is chosen.
        ShowOverlay("Veranstaltungen auswählen", content, primaryAction: null, leadingAction: null, width: 520, height: 360, closeText: "Abbrechen");
    }

    private void ShowErzieherOverlay()
    {
        var content = new VerticalStackLayout { Spacing = 10 };
        content.Children.Add(SectionTitle("Erzieher"));
        // Bound to the shared `_erzieher` collection, so it shows whatever the last
        // `LoadErzieherAsync` produced.
        content.Children.Add(new CollectionView
        {
            ItemsSource = _erzieher,
            ItemsLayout = CreateMemberCardItemsLayout(),
            HeightRequest = MemberCardListHeight,
            SelectionMode = SelectionMode.None,
            EmptyView = EmptyLabel("Keine Brandschutzerzieher gefunden."),
            ItemTemplate = new DataTemplate(() =>
            {
                var card = new MemberIdCardView();
                // The path "." binds the whole educator DTO to the card's Member property.
                card.SetBinding(MemberIdCardView.MemberProperty, ".");
                return card;
            })
        });
        ShowOverlay("Erzieher", content, primaryAction: null, leadingAction: null, width: MemberCardPopupWidth, closeText: "Abbrechen");
    }

    private void ShowVeranstaltungOverlay()
    {
        // Opens the editor with null instead of an existing event from the list.
        ShowVeranstaltungEditor(null);
    }
}
