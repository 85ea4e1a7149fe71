/*
 * Builds a MAUI view entirely in code: a left column of section buttons, a one-unit divider and a
 * content area that is rebuilt whenever a section is tapped. The chosen section name in
 * _selectedBereich drives both the highlight in the navigation and which builder RenderContent
 * calls. The calendar section shows a month calendar and a side list, both fed from
 * _kalenderEintraege, which LoadKalenderAsync refills from the store for _currentMonth. The
 * shorter constructors resolve any missing store from ServiceHelper and chain to the four-argument
 * constructor, which builds the shell first and only starts loading once the view raises Loaded.
 */
using FireDB.Services;
using FireDB.Helpers;
using FireDB.Models;
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls.Shapes;

namespace FireDB.Views;

public partial class View_JFDienst : ContentView
{
    private const string StyleWorkAreaBorder = "QuavivelWorkAreaBorder";
    private const string StyleInlineButton = "QuavivelInlineButton";
    private const string StyleActionPrimary = "QuavivelActionButtonPrimary";
    private const string StylePopupPrimary = "QuavivelPopupActionPrimary";
    private readonly MainPage _mainPage;
    private readonly JfDienstStore _store;
    private readonly FahrzeugeHttpStore _fahrzeugStore;
    private readonly MaterialVerleihStore _materialStore;
    /// <summary>
    /// These collections are bound directly as ItemsSource, so they are cleared and refilled in
    /// place rather than replaced; swapping the instance would leave bound lists showing stale
    /// data.
    /// </summary>
    private readonly ObservableCollection<JfMitgliedReadDto> _mitglieder = new();
    private readonly ObservableCollection<JfDienstVeranstaltungReadDto> _veranstaltungen = new();
    private readonly ObservableCollection<JfDienstDienstReadDto> _dienste = new();
    private readonly ObservableCollection<JfDienstLehrgangReadDto> _lehrgaenge = new();
    private readonly ObservableCollection<JfDienstTeilnahmeDienstDto> _dienstteilnahmen = new();
    private readonly ObservableCollection<JfDienstKalenderEintragDto> _kalenderEintraege = new();
    /// <summary>
    /// The order here is the order of the navigation rows, and each text must also match a string
    /// in RenderContent exactly, or selecting it falls through to the placeholder card.
    /// </summary>
    private readonly string[] _bereiche =
    {
        "Kalender", "JF-Mitglieder", "Kinderfeuerwehr", "Betreuer", "Dienste", "Veranstaltungen", "Lehrgänge", "Dienstteilnahmen"
    };
    private CollectionView? _mitgliedListe;
    private VerticalStackLayout? _bereichHost;
    private Grid? _contentHost;
    private Grid? _detailsHost;
    private Grid? _actionsHost;
    private Grid? _overlayHost;
    private Layout? _overlayParent;
    private FireDB.Views.Controls.EventMonthCalendarView? _calendarView;
    /// <summary>
    /// Always the first day of a month, starting with the current month; the store is queried by
    /// its Year and Month only.
    /// </summary>
    private DateTime _currentMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    private JfMitgliedReadDto? _selectedMitglied;
    private JfDienstVeranstaltungReadDto? _selectedVeranstaltung;
    private JfDienstDienstReadDto? _selectedDienst;
    private JfDienstLehrgangReadDto? _selectedLehrgang;
    private JfDienstTeilnahmeDienstDto? _selectedDienstteilnahme;
    /// <summary>
    /// Defaults to the calendar so the first RenderContent call in BuildShell shows it.
    /// </summary>
    private string _selectedBereich = "Kalender";
    /// <summary>
    /// Assigned in InitializeComponent before anything else reads it, hence the null-forgiving
    /// initializer.
    /// </summary>
    private Grid RootGrid = null!;

    /// <summary>
    /// Convenience constructors: every store not passed in is resolved from ServiceHelper, and all
    /// of them end in the four-argument constructor.
    /// </summary>
    public View_JFDienst(MainPage mainPage)
        : this(mainPage,
            ServiceHelper.GetRequiredService<JfDienstStore>(),
            ServiceHelper.GetRequiredService<FahrzeugeHttpStore>(),
            ServiceHelper.GetRequiredService<MaterialVerleihStore>())
    {
    }

    public View_JFDienst(MainPage mainPage, JfDienstStore store)
        : this(mainPage,
            store,
            ServiceHelper.GetRequiredService<FahrzeugeHttpStore>(),
            ServiceHelper.GetRequiredService<MaterialVerleihStore>())
    {
    }

    public View_JFDienst(MainPage mainPage, JfDienstStore store, FahrzeugeHttpStore fahrzeugStore)
        : this(mainPage,
            store,
            fahrzeugStore,
            ServiceHelper.GetRequiredService<MaterialVerleihStore>())
    {
    }

    public View_JFDienst(
        MainPage mainPage,
        JfDienstStore store,
        FahrzeugeHttpStore fahrzeugStore,
        MaterialVerleihStore materialStore)
    {
        // Must run before BuildShell, because BuildShell clears and fills RootGrid, which only
        // exists after this call.
        InitializeComponent();
        _mainPage = mainPage ?? throw new ArgumentNullException(nameof(mainPage));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _fahrzeugStore = fahrzeugStore ?? throw new ArgumentNullException(nameof(fahrzeugStore));
        _materialStore = materialStore ?? throw new ArgumentNullException(nameof(materialStore));
        BuildShell();
        // Loading is deferred to Loaded so the shell is built synchronously in the constructor and
        // data arrives afterwards.
        Loaded += async (_, _) => await LoadAsync();
    }

    private void InitializeComponent()
    {
        RootGrid = new Grid();
        Content = RootGrid;
    }

    private void BuildShell()
    {
        RootGrid.RowDefinitions.Clear();
        RootGrid.ColumnDefinitions.Clear();
        RootGrid.Children.Clear();

        // Star widths split the remaining space 1:4 after the fixed 1-unit divider column; with
        // 1001 units, navigation gets 200, the divider 1 and content 800.
        RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
        RootGrid.ColumnSpacing = 0;
        RootGrid.Padding = 0;
        RootGrid.BackgroundColor = Colors.Transparent;

        var navView = BuildBereichNavigation();
        Grid.SetColumn(navView, 0);
        RootGrid.Children.Add(navView);

        var navDivider = new BoxView
        {
            Color = Color.FromArgb("#374151"),
            WidthRequest = 1
        };
        Grid.SetColumn(navDivider, 1);
        RootGrid.Children.Add(navDivider);

        // Created before RenderContent runs, since RenderContent silently does nothing while
        // _contentHost is null.
        _contentHost = new Grid();
        Grid.SetColumn(_contentHost, 2);
        RootGrid.Children.Add(_contentHost);

        RenderContent();
    }

    private View BuildBereichNavigation()
    {
        // Assigned before RenderBereiche, which returns early while the host is null.
        _bereichHost = new VerticalStackLayout
        {
            Spacing = 8,
            Padding = new Thickness(10, 12)
        };
        RenderBereiche();
        return new ScrollView
        {
            Content = _bereichHost,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always
        };
    }
    private void RenderBereiche()
    {
        if (_bereichHost == null)
            return;

        // All rows are recreated on each call so the active highlight moves to the newly selected
        // section.
        _bereichHost.Children.Clear();

        foreach (var bereich in _bereiche)
        {
            _bereichHost.Children.Add(CreateBereichRow(bereich));
        }
    }

    private View CreateBereichRow(string bereich)
    {
        // Case-insensitive here, while RenderContent compares exactly; the entries in _bereiche
        // satisfy both.
        var isActive = string.Equals(_selectedBereich, bereich, StringComparison.OrdinalIgnoreCase);

        var label = new Label
        {
            Text = bereich,
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            TextColor = PrimaryText,
            VerticalTextAlignment = TextAlignment.Center
        };

        var border = new Border
        {
            BackgroundColor = isActive ? Color.FromArgb("#FFF3D6") : Colors.White,
            Stroke = isActive ? Color.FromArgb("#B45309") : BorderColor,
            StrokeThickness = 1,
            Padding = new Thickness(10, 8),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = label
        };

        var tap = new TapGestureRecognizer();
        // Tapping stores the section, redraws the navigation for the highlight, then rebuilds the
        // content, discarding the previous section's view.
        tap.Tapped += (_, _) =>
        {
            _selectedBereich = bereich;
            RenderBereiche();
            RenderContent();
        };
        border.GestureRecognizers.Add(tap);

        return border;
    }

    private void RenderContent()
    {
        if (_contentHost is null) return;
        _contentHost.Children.Clear();

        // Each branch adds one view and returns; anything unmatched reaches the placeholder card
        // at the end.
        if (_selectedBereich == "Kalender")
        {
            _contentHost.Children.Add(BuildKalenderContent());
            return;
        }

        if (_selectedBereich == "JF-Mitglieder" || _selectedBereich == "Kinderfeuerwehr" || _selectedBereich == "Betreuer")
        {
            // Only the Betreuer section sets the flag; the group is "Kinderfeuerwehr" just for
            // that section, so both JF-Mitglieder and Betreuer pass "Jugendfeuerwehr".
            var betreuer = _selectedBereich == "Betreuer";
            var fixedGruppe = _selectedBereich == "Kinderfeuerwehr" ? "Kinderfeuerwehr" : "Jugendfeuerwehr";
            _contentHost.Children.Add(BuildMitgliederContent(betreuer, fixedGruppe));
            return;
        }

        if (_selectedBereich == "Veranstaltungen")
        {
            _contentHost.Children.Add(BuildVeranstaltungenContent());
            return;
        }

        if (_selectedBereich == "Dienste")
        {
            _contentHost.Children.Add(BuildDiensteContent());
            return;
        }

        if (_selectedBereich == "Lehrgänge")
        {
            _contentHost.Children.Add(BuildLehrgaengeContent());
            return;
        }

        if (_selectedBereich == "Dienstteilnahmen")
        {
            _contentHost.Children.Add(BuildDienstteilnahmenContent());
            return;
        }

        // Fallback for a section name without a builder.
        _contentHost.Children.Add(Card(new Label
        {
            Text = $"{_selectedBereich} wird in einem naechsten Schritt aufgebaut.",
            TextColor = MutedText,
            FontSize = 14,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center
        }, 12));
    }

    private View BuildKalenderContent()
    {
        // A new calendar is created on every rebuild and replaces _calendarView, so RenderKalender
        // always targets the instance currently on screen.
        _calendarView = new FireDB.Views.Controls.EventMonthCalendarView
        {
            CurrentMonth = _currentMonth,
            HorizontalOptions = LayoutOptions.Center
        };
        // Moving months stores the new month and reloads from the store; the list and calendar
        // then refresh through RenderKalender.
        _calendarView.MonthChanged += async month =>
        {
            _currentMonth = month;
            await LoadKalenderAsync();
        };
        _calendarView.DayEventsSelected += selected =>
        {
            // Only payloads that are calendar entries count: one opens its detail directly,
            // several open a selection, none does nothing.
            var einträge = selected.Select(x => x.Payload).OfType<JfDienstKalenderEintragDto>().ToList();
            if (einträge.Count == 1)
            {
                ShowKalenderDetail(einträge[0]);
            }
            else if (einträge.Count > 1)
            {
                ShowKalenderSelection(einträge);
            }
        };

        // Pushes already loaded entries into the fresh calendar, so returning to this section
        // shows data without a new request.
        RenderKalender();

        // The calendar column takes the flexible space while the entry list keeps a fixed width of
        // 342.
        var calendarContent = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1.8, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(342) }
            },
            ColumnSpacing = 12,
            Padding = new Thickness(8, 0, 0, 0)
        };

        var calendarStack = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto }
            },
            RowSpacing = 8
        };

        calendarStack.Add(Card(_calendarView, 12), 0, 0);
        calendarStack.Add(BuildKalenderLegende(), 0, 1);
        calendarContent.Add(calendarStack, 0, 0);

        var right = Card(BuildKalenderReadOnlyList(), 10);
        Grid.SetColumn(right, 1);
        calendarContent.Add(right, 1);

        return calendarContent;
    }

    /// <summary>
    /// On failure the message is shown as an alert and the previous entries stay in place, because
    /// the collection is only touched after the request succeeds.
    /// </summary>
    private async Task LoadKalenderAsync()
    {
        try
        {
            var items = await _store.GetKalenderAsync(_currentMonth.Year, _currentMonth.Month);
            SetKalenderEintraege(items);
            RenderKalender();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("JF-Kalender", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Entries are sorted by date, then start time, then subject, using the default ordering of
    /// those values, before being added one by one to the bound collection.
    /// </summary>
    private void SetKalenderEintraege(IEnumerable<JfDienstKalenderEintragDto> items)
    {
        _kalenderEintraege.Clear();
        foreach (var item in items.OrderBy(x => x.datum).ThenBy(x => x.start_time).ThenBy(x => x.betreff))
            _kalenderEintraege.Add(item);
    }

    /// <summary>
    /// Entries whose date fails TryParseDate are left out of the calendar but still appear in the
    /// side list, which binds to the unfiltered collection.
    /// </summary>
    private void RenderKalender()
    {
        if (_calendarView == null)
            return;

        _calendarView.CurrentMonth = _currentMonth;
        // The key combines type and id, e.g. "Dienst:5", so ids from different types cannot
        // collide; "Dienst" maps to the service band, "Lehrgang" to the course band and any other
        // type to the event band.
        _calendarView.SetEvents(_kalenderEintraege
            .Where(x => TryParseDate(x.datum, out _))
            .Select(x => new FireDB.Views.Controls.CalendarEventItem(
                $"{x.eintrag_typ}:{x.eintrag_id}",
                DateTime.Parse(x.datum),
                x.betreff,
                x,
                x.eintrag_typ switch
                {
                    "Dienst" => FireDB.Views.Controls.CalendarEventBand.Service,
                    "Lehrgang" => FireDB.Views.Controls.CalendarEventBand.Course,
                    _ => FireDB.Views.Controls.CalendarEventBand.Event
                })));
    }

    private View BuildKalenderReadOnlyList()
    {
        // Selection is off; taps are handled by a gesture recognizer on each item border instead.
        var list = new CollectionView
        {
            ItemsSource = _kalenderEintraege,
            SelectionMode = SelectionMode.None,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            EmptyView = new Label
            {
                Text = "Keine Einträge im aktuellen Monat.",
                TextColor = MutedText,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            },
            ItemTemplate = new DataTemplate(() =>
            {
                var datum = new Label { FontSize = 11, TextColor = MutedText };
                // Bindings use property names as strings, so renaming a DTO property breaks the
                // display without a compile error.
                datum.SetBinding(Label.TextProperty, "AnzeigeDatum");
                var art = new Label { FontSize = 11, TextColor = EventBorder, FontAttributes = FontAttributes.Bold };
                art.SetBinding(Label.TextProperty, "gruppenart");
                var betreff = new Label
                {
                    FontSize = 13,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = PrimaryText,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                betreff.SetBinding(Label.TextProperty, "betreff");
                // BuildDienstTitleRow receives binding paths, not values, and binds them inside
                // the template.
                var dienstTitle = BuildDienstTitleRow(betreff,
                    "HatFahrzeugreservierung",
                    "HatBetreuerZuordnung",
                    "BetreuerAnzeige");
                var materialList = new VerticalStackLayout { Spacing = 1, Margin = new Thickness(0, 4, 0, 0) };
                BindableLayout.SetItemTemplate(materialList, new DataTemplate(() =>
                {
                    var tb = new Label
                    {
                        FontSize = 11,
                        TextColor = Color.FromArgb("#374151"),
                        LineBreakMode = LineBreakMode.TailTruncation
                    };
                    // Each material item shows its AnzeigeText behind a prefix, e.g. "Material: "
                    // followed by the text.
                    tb.SetBinding(Label.TextProperty, "AnzeigeText", stringFormat: "Material: {0}");
                    return tb;
                }));
                // The nested list is populated from the entry's material collection; an empty
                // collection produces no rows.
                materialList.SetBinding(BindableLayout.ItemsSourceProperty, "material");

                var fahrzeugList = new VerticalStackLayout { Spacing = 1, Margin = new Thickness(0, 2, 0, 0) };
                BindableLayout.SetItemTemplate(fahrzeugList, new DataTemplate(() =>
                {
                    var tb = new Label
                    {
                        FontSize = 11,
                        TextColor = Color.FromArgb("#374151"),
                        LineBreakMode = LineBreakMode.TailTruncation
                    };
                    tb.SetBinding(Label.TextProperty, "AnzeigeText", stringFormat: "Fahrzeug: {0}");
                    return tb;
                }));
                // Same pattern as the material list, for the entry's vehicles with a "Fahrzeug: "
                // prefix.
                fahrzeugList.SetBinding(BindableLayout.ItemsSourceProperty, "fahrzeuge");

                var content = new VerticalStackLayout
                {
                    Spacing = 2,
                    Children =
                    {
                        new HorizontalStackLayout
                        {
                            Spacing = 8,
                            Children =
                            {
                                datum,
                                art
                            }
                        },
                        dienstTitle,
                        materialList,
                        fahrzeugList
                    }
                };

                var border = new Border
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    Stroke = BorderColor,
                    StrokeThickness = 1,
                    BackgroundColor = Colors.White,
                    Padding = new Thickness(9, 7),
                    StrokeShape = new RoundRectangle { CornerRadius = 6 },
                    Content = content
                };
                var tap = new TapGestureRecognizer();
                tap.Tapped += (_, _) =>
                {
                    // The border's BindingContext is the templated entry; the type check skips
                    // taps before a context is set.
                    if (border.BindingContext is JfDienstKalenderEintragDto item)
                        ShowKalenderDetail(item);
                };
                border.GestureRecognizers.Add(tap);
                return border;
            })
        };

        // The title row sizes to its content and the list fills the remaining height, which keeps
        // the list scrollable.
        var separatedPanel = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            },
            RowSpacing = 8
        };
        separatedPanel.Add(SectionTitle("Veranstaltungen, Dienste und Lehrgänge"), 0, 0);
        Grid.SetRow(list, 1);
        separatedPanel.Add(list, 0, 1);
        return separatedPanel;
    }
}
