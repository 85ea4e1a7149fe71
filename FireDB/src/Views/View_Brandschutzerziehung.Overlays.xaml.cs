/*
 * Builds two modal dialogs for fire-safety education events: one lends a material item to an
 * event, the other reserves a vehicle for one. Each Show method loads its data from the stores,
 * builds pickers and selection lists, wires their events to a per-dialog state object, and hands
 * the assembled layout to ShowOverlay. The state objects own the controls and the current
 * selections. Picking an event copies its date and times into the pickers, and UpdateInputState
 * enables the inputs only once the required choices exist. The remaining helpers build labelled
 * fields, entries, buttons and cards, with styles looked up from application resources.
 */
using FireDB.Models;
using FireDB.Shared;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace FireDB.Views;

public partial class View_Brandschutzerziehung : ContentView
{
    /// <summary>
    /// Holds null until InitializeComponent runs, so InitializeComponent must be called before
    /// anything reads RootGrid.
    /// </summary>
    private Grid RootGrid = null!;

    /// <summary>
    /// Creates an empty grid and makes it the view's Content, so the view shows nothing until other
    /// code adds children to RootGrid.
    /// </summary>
    private void InitializeComponent()
    {
        RootGrid = new Grid();
        Content = RootGrid;
    }

    #region Material

    /// <summary>
    /// Fixed palette for the overlays. ConflictBackground and ConflictBorder mark vehicle cards
    /// that have a conflict, and SelectedBackground and EventBorder are kept here for card styling.
    /// </summary>
    private static readonly Color MutedText = Color.FromArgb("#6B7280");
    private static readonly Color PrimaryText = Color.FromArgb("#111827");
    private static readonly Color BorderColor = Color.FromArgb("#D1D5DB");
    private static readonly Color EventBorder = Color.FromArgb("#B45309");
    private static readonly Color SelectedBackground = Color.FromArgb("#DBEAFE");
    private static readonly Color ConflictBackground = Color.FromArgb("#FEE2E2");
    private static readonly Color ConflictBorder = Color.FromArgb("#DC2626");
    /// <summary>
    /// Read-only wrapper around a vehicle DTO for the vehicle list. It carries the conflict outcome
    /// as ready-made display values.
    /// </summary>
    private sealed class BrandschutzerziehungFahrzeugPlanItem
    {
        public BrandschutzerziehungFahrzeugPlanItem(FahrzeugReadDto fahrzeug, JfDienstFahrzeugKonfliktDto? konflikt)
        {
            // A null id becomes an empty string, so fahrzeug_id is never null.
            fahrzeug_id = fahrzeug.fahrzeug_id ?? "";
            fahrzeug_typ = fahrzeug.fahrzeug_typ;
            fahrzeug_kennung = fahrzeug.fahrzeug_kennung;
            // A null konflikt means the vehicle is available. With no conflict the card shows
            // "Verfügbar" on White with BorderColor, and with a conflict it shows the conflict's
            // AnzeigeText on ConflictBackground with ConflictBorder.
            IsAvailable = konflikt == null;
            StatusText = konflikt?.AnzeigeText ?? "Verfügbar";
            CardBackground = IsAvailable ? Colors.White : ConflictBackground;
            CardStroke = IsAvailable ? BorderColor : ConflictBorder;
        }

        public string fahrzeug_id { get; }
        public string fahrzeug_typ { get; }
        public string fahrzeug_kennung { get; }
        public bool IsAvailable { get; }
        public string StatusText { get; }
        public Color CardBackground { get; }
        public Color CardStroke { get; }
    }

    private void OnCloseOverlayClicked(object? sender, EventArgs e)
    {
        CloseOverlay();
    }

    /// <summary>
    /// Stacks a small muted label above the editor and places the stack in the given grid row and
    /// column.
    /// </summary>
    private static void AddFormField(Grid grid, string label, View editor, int row, int column)
    {
        var stack = new VerticalStackLayout { Spacing = 3 };
        stack.Children.Add(new Label { Text = label, FontSize = 12, TextColor = MutedText });
        stack.Children.Add(editor);
        Grid.SetRow(stack, row);
        Grid.SetColumn(stack, column);
        grid.Children.Add(stack);
    }

    /// <summary>
    /// Same label-over-editor stack as AddFormField, but returned for use outside a grid.
    /// </summary>
    private static View FormField(string label, View editor)
    {
        var stack = new VerticalStackLayout { Spacing = 3 };
        stack.Children.Add(new Label { Text = label, FontSize = 12, TextColor = MutedText });
        stack.Children.Add(editor);
        return stack;
    }

    private static Entry EntryField()
    {
        return new Entry
        {
            BackgroundColor = Colors.White,
            TextColor = PrimaryText,
            HeightRequest = 42,
        };
    }

    /// <summary>
    /// The action runs on every click. If the style resource is missing, TryGetStyle returns null
    /// and the button keeps its default look.
    /// </summary>
    private static Button CreateFooterButton(string text, Action action)
    {
        var button = new Button
        {
            Text = text,
            Style = TryGetStyle(StyleActionPrimary),
            WidthRequest = 180,
            HeightRequest = 44,
        };
        button.Clicked += (_, _) => action();
        return button;
    }

    private static Label SectionTitle(string text)
    {
        return new Label
        {
            Text = text,
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = PrimaryText,
        };
    }

    private static Label EmptyLabel(string text)
    {
        return new Label
        {
            Text = text,
            TextColor = MutedText,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
        };
    }

    /// <summary>
    /// Wraps content in a bordered card. The padding is applied uniformly on all sides.
    /// </summary>
    private static Border Card(View content, double padding)
    {
        return new Border
        {
            Style = TryGetStyle(StyleWorkAreaBorder),
            Padding = padding,
            Content = content,
        };
    }

    /// <summary>
    /// Returns null when there is no current Application, the key is absent, or the stored value is
    /// not a Style. Callers then assign a null Style, which leaves the default appearance.
    /// </summary>
    private static Style? TryGetStyle(string key)
    {
        return Application.Current?.Resources.TryGetValue(key, out var value) == true
            ? value as Style
            : null;
    }

    #endregion

    #region MaterialOverlay

    /// <summary>
    /// Opens the lending dialog on a MaterialOverlayState: pick an item and an event, set the window
    /// and the quantity, then plan one loan.
    /// </summary>
    private async void ShowMaterialOverlay()
    {
        var state = new MaterialOverlayState { owner = this };
        List<BrandschutzerziehungVeranstaltungReadDto> allEvents;
        // Both loads share one try block, so a failure in either shows its message and returns
        // before any control is built, and no dialog opens.
        try
        {
            state.allItems = await _materialStore.GetAllAsync();
            allEvents = await _store.GetAlleVeranstaltungenAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Material", ex.Message, "OK");
            return;
        }

        // Every control must be assigned before ApplyFilter and UpdateInputState run, because both
        // read these fields directly.
        state.search = EntryField();
        state.search.Placeholder = "Material suchen";
        state.search.TextChanged += state.OnSearchTextChanged;
        state.startDate = new DatePicker { Date = DateTime.Today, Format = "dd.MM.yy" };
        // The default window is today from 00:01 to 23:59. Selecting an event replaces it with
        // that event's day and times.
        state.startTime = new TimePicker { Time = new TimeSpan(0, 1, 0), Format = "HH:mm" };
        state.endDate = new DatePicker { Date = DateTime.Today, Format = "dd.MM.yy" };
        state.endTime = new TimePicker { Time = new TimeSpan(23, 59, 0), Format = "HH:mm" };
        state.anzahl = EntryField();
        state.anzahl.Placeholder = "Anzahl";
        state.anzahl.Keyboard = Keyboard.Numeric;
        state.save = new Button { Text = "Speichern", Style = TryGetStyle(StylePopupPrimary) };
        state.save.Clicked += state.OnSaveClicked;
        // Must exist before ApplyFilter, which clears and refills it. Because this same collection
        // is the list's ItemsSource, later searches update the list without rebinding.
        state.filteredItems = new ObservableCollection<MaterialVerleihGegenstandReadDto>();
        state.ApplyFilter();
        state.materialList = SelectionList(state.filteredItems, "Keine Gegenstände gefunden.", state.BuildMaterialCard, 320);
        state.materialList.SelectionChanged += state.OnMaterialSelectionChanged;
        // Events are shown ordered by datum, then by betreff. OrderedEvents builds a new
        // collection, so allEvents itself is not reordered.
        var eventList = SelectionList(OrderedEvents(allEvents), "Keine Veranstaltungen gefunden.", state.BuildEventCard, 365);
        eventList.SelectionChanged += state.OnEventSelectionChanged;
        // Nothing is selected yet, so the pickers, the quantity field and the save button start
        // disabled.
        state.UpdateInputState();

        // Three equal columns over two rows. The quantity sits in the first row, and the third
        // cell of the second row stays empty.
        var form = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 12,
            RowSpacing = 8
        };
        AddFormField(form, "Ausleihdatum", state.startDate, 0, 0);
        AddFormField(form, "Ausleihzeit", state.startTime, 0, 1);
        AddFormField(form, "Anzahl", state.anzahl, 0, 2);
        AddFormField(form, "Rückgabedatum", state.endDate, 1, 0);
        AddFormField(form, "Rückgabezeit", state.endTime, 1, 1);

        // The save button is passed to ShowOverlay separately from the content, and the close
        // button is labelled "Abbrechen".
        ShowOverlay("Material ausleihen", new VerticalStackLayout
        {
            Spacing = 12,
            Children = { SelectionColumns("Material", state.search, state.materialList, eventList), SectionTitle("Ausleihe planen"), form }
        }, state.save, null, 1080, 720, closeText: "Abbrechen");
    }

    /// <summary>
    /// A single-selection list with its empty text and item template, as the overlays' pickers use it.
    /// </summary>
    private static CollectionView SelectionList(System.Collections.IEnumerable items, string emptyText, Func<object> template, double height)
        => new CollectionView
        {
            ItemsSource = items,
            SelectionMode = SelectionMode.Single,
            HeightRequest = height,
            EmptyView = EmptyLabel(emptyText),
            ItemTemplate = new DataTemplate(template)
        };

    /// <summary>
    /// Sorts by datum, then by betreff, and copies the result into a new ObservableCollection.
    /// </summary>
    private static ObservableCollection<BrandschutzerziehungVeranstaltungReadDto> OrderedEvents(IEnumerable<BrandschutzerziehungVeranstaltungReadDto> events)
        => new(events.OrderBy(x => x.datum).ThenBy(x => x.betreff));

    /// <summary>
    /// The item column (title, search, list) beside the event column.
    /// </summary>
    private static Grid SelectionColumns(string title, Entry search, View list, View eventList)
    {
        // The event column goes into grid column 1, and the item column defaults to column 0.
        var eventSection = new VerticalStackLayout { Spacing = 8, Children = { SectionTitle("Veranstaltung"), eventList } };
        Grid.SetColumn(eventSection, 1);
        return new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12,
            Children = { new VerticalStackLayout { Spacing = 8, Children = { SectionTitle(title), search, list } }, eventSection }
        };
    }

    /// <summary>
    /// Its fields are assigned by ShowMaterialOverlay after construction. allItems, filteredItems,
    /// search and the pickers must all be set before any of these methods runs.
    /// </summary>
    private sealed class MaterialOverlayState
    {
        public View_Brandschutzerziehung owner;
        public MaterialVerleihGegenstandReadDto? selectedItem;
        public BrandschutzerziehungVeranstaltungReadDto? selectedEvent;
        public DatePicker startDate;
        public TimePicker startTime;
        public DatePicker endDate;
        public TimePicker endTime;
        public Entry anzahl;
        public Button save;
        public CollectionView materialList;
        public Entry search;
        public List<MaterialVerleihGegenstandReadDto>? allItems;
        public ObservableCollection<MaterialVerleihGegenstandReadDto> filteredItems;

        /// <summary>
        /// Inputs and save unlock only when both an item and an event are selected.
        /// </summary>
        public void UpdateInputState()
        {
            var hasSelection = selectedItem != null && selectedEvent != null;
            startDate.IsEnabled = hasSelection;
            startTime.IsEnabled = hasSelection;
            endDate.IsEnabled = hasSelection;
            endTime.IsEnabled = hasSelection;
            anzahl.IsEnabled = hasSelection;
            save.IsEnabled = hasSelection;
        }

        public MaterialOverlayState()
        {
        }

        /// <summary>
        /// Trims the search text. An empty or whitespace term matches every item; otherwise an item
        /// matches when bezeichnung, artikelnummer or BesitzerText contains the term, ignoring
        /// case, and null fields never match. For example, " schlauch " becomes "schlauch" and
        /// matches "Schlauch C". Results are sorted by bezeichnung.
        /// </summary>
        public void ApplyFilter()
        {
            var term = (search.Text ?? string.Empty).Trim();
            var filtered = allItems!
                .Where(item =>
                    string.IsNullOrWhiteSpace(term) ||
                    item.bezeichnung?.Contains(term, StringComparison.OrdinalIgnoreCase) == true ||
                    item.artikelnummer?.Contains(term, StringComparison.OrdinalIgnoreCase) == true ||
                    item.BesitzerText?.Contains(term, StringComparison.OrdinalIgnoreCase) == true)
                .OrderBy(x => x.bezeichnung)
                .ToList();

            // Refills the existing collection in place rather than replacing it, so the bound list
            // stays attached to the same source.
            filteredItems.Clear();
            foreach (var item in filtered)
                filteredItems.Add(item);
        }

        public void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        public object BuildMaterialCard()
        {
            return owner.BuildMaterialSelectionCard();
        }

        public void OnMaterialSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Takes the first selected item. This is null when the selection is cleared.
            var item = e.CurrentSelection.OfType<MaterialVerleihGegenstandReadDto>().FirstOrDefault();
            // Items with a quantity of zero or less cannot be chosen. Both the remembered
            // selection and the list's visible selection are cleared.
            if (item is {anzahl: <= 0})
            {
                selectedItem = null;
                materialList.SelectedItem = null;
            }
            else
            {
                selectedItem = item;
                if (selectedItem != null)
                    anzahl.Text = Math.Min(1, selectedItem.anzahl).ToString();
            }

            UpdateInputState();
        }

        public object BuildEventCard()
        {
            return owner.BuildEventSelectionCard();
        }

        public void OnEventSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // When the event's datum parses, both dates are set to the event day. The times come
            // from start_time and end_time, falling back to 00:01 and 23:59; for example, "09:30"
            // sets 9:30. An unparsable datum leaves the pickers unchanged but still records the
            // event.
            selectedEvent = e.CurrentSelection.OfType<BrandschutzerziehungVeranstaltungReadDto>().FirstOrDefault();
            if (selectedEvent != null && TryParseDate(selectedEvent.datum, out var eventDate))
            {
                startDate.Date = eventDate;
                endDate.Date = eventDate;
                startTime.Time = TimeSpan.TryParse(selectedEvent.start_time, out var start)
                    ? start
                    : new TimeSpan(0, 1, 0);
                endTime.Time = TimeSpan.TryParse(selectedEvent.end_time, out var end)
                    ? end
                    : new TimeSpan(23, 59, 0);
            }

            UpdateInputState();
        }

        /// <summary>
        /// Checks run in a fixed order: item, then event, then quantity. Each failure shows an
        /// alert and returns without saving, and a quantity such as "0" or "abc" is rejected.
        /// </summary>
        public async void OnSaveClicked(object? sender, EventArgs e)
        {
            if (selectedItem == null)
            {
                await owner._mainPage.DisplayAlert("Material", "Bitte einen Gegenstand auswählen.", "OK");
                return;
            }

            if (selectedEvent == null)
            {
                await owner._mainPage.DisplayAlert("Material", "Bitte eine Veranstaltung auswählen.", "OK");
                return;
            }

            if (!int.TryParse(anzahl.Text, out var count) || count <= 0)
            {
                await owner._mainPage.DisplayAlert("Material", "Bitte eine gültige Anzahl eingeben.", "OK");
                return;
            }

            try
            {
                // Dates are sent as yyyy-MM-dd and times as hh:mm:ss, so 9:30 becomes "09:30:00".
                // The borrower is always the fixed text "Brandschutzerzieher", and the loan is
                // linked to the selected event's id.
                await owner._materialStore.PlanAusleiheAsync(new Models.MaterialVerleihAusleiheCreateDto
                {
                    gegenstand_id = selectedItem.gegenstand_id,
                    lend_to = "Brandschutzerzieher",
                    lend_start_date = startDate.Date!.Value.ToString("yyyy-MM-dd"),
                    lend_start_time = startTime.Time!.Value.ToString(@"hh\:mm\:ss"),
                    lend_end_date = endDate.Date!.Value.ToString("yyyy-MM-dd"),
                    lend_end_time = endTime.Time!.Value.ToString(@"hh\:mm\:ss"),
                    anzahl_lend = count,
                    brandschutzerziehung_veranstaltung_id = selectedEvent.veranstaltung_id,
                });

                // Runs only after PlanAusleiheAsync succeeds: the overlay closes, the events
                // reload, then the success alert appears. If the store call throws, the overlay
                // stays open and shows the error message.
                owner.CloseOverlay();
                await owner.LoadVeranstaltungenAsync();
                await owner._mainPage.DisplayAlert("Material", "Ausleihe wurde geplant.", "OK");
            }
            catch (Exception ex)
            {
                await owner._mainPage.DisplayAlert("Material", ex.Message, "OK");
            }
        }
    }
    #endregion

    #region VehicleOverlay

    /// <summary>
    /// Opens the vehicle booking dialog on a VehicleOverlayState: pick an event (which sets the
    /// window and loads the conflicts), then an available vehicle, and reserve it.
    /// </summary>
    private async void ShowFahrzeugOverlay()
    {
        // The owner reference lets the state call back into this view.
        var state = new VehicleOverlayState { owner = this };
        List<BrandschutzerziehungVeranstaltungReadDto> allEvents;
        try
        {
            // Only active vehicles can be booked.
            state.allItems = (await _fahrzeugStore.GetAllAsync()).Where(x => x.fahrzeug_aktiv).ToList();
            allEvents = await _store.GetAlleVeranstaltungenAsync();
        }
        catch (Exception ex)
        {
            // Any load failure alerts and returns before the dialog is built.
            await _mainPage.DisplayAlert("Fahrzeug", ex.Message, "OK");
            return;
        }

        // Every vehicle starts with a null conflict, so every card initially shows "Verfügbar" and
        // counts as available.
        state.vehicleItems = state.allItems.Select(x => new BrandschutzerziehungFahrzeugPlanItem(x, null)).ToList();
        state.filteredVehicles = new ObservableCollection<BrandschutzerziehungFahrzeugPlanItem>();
        state.search = EntryField();
        state.search.Placeholder = "Fahrzeug suchen";
        state.search.TextChanged += state.OnSearchTextChanged;
        // Needs vehicleItems, filteredVehicles and search assigned first, because ApplyFilter
        // reads all three.
        state.ApplyFilter();
        state.startDate = new DatePicker { Date = DateTime.Today, Format = "dd.MM.yy" };
        state.startTime = new TimePicker { Time = new TimeSpan(0, 1, 0), Format = "HH:mm" };
        state.endDate = new DatePicker { Date = DateTime.Today, Format = "dd.MM.yy" };
        state.endTime = new TimePicker { Time = new TimeSpan(23, 59, 0), Format = "HH:mm" };
        // Date and time changes are routed to the state's handlers so the reservation window can
        // react to edits.
        state.startDate.DateSelected += state.OnStartDateChanged;
        state.endDate.DateSelected += state.OnEndDateChanged;
        state.startTime.PropertyChanged += state.OnStartTimePropertyChanged;
        state.endTime.PropertyChanged += state.OnEndTimePropertyChanged;
        state.save = new Button { Text = "Speichern", Style = TryGetStyle(StylePopupPrimary) };
        state.save.Clicked += state.OnReserveClicked;
        state.vehicleList = SelectionList(state.filteredVehicles, "Keine Fahrzeuge gefunden.", state.CreateVehicleTemplate, 320);
        state.vehicleList.SelectionChanged += state.OnVehicleSelectionChanged;
        var eventList = SelectionList(OrderedEvents(allEvents), "Keine Veranstaltungen gefunden.", state.CreateEventTemplate, 365);
        eventList.SelectionChanged += state.OnEventSelectionChanged;
        // No event is selected yet, so the pickers and save start disabled.
        state.UpdateInputState();

        // Four equal columns in a single row for start and end date and time.
        var form = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            RowDefinitions = { new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 12,
            RowSpacing = 8
        };
        AddFormField(form, "Start-Datum", state.startDate, 0, 0);
        AddFormField(form, "Start-Uhrzeit", state.startTime, 0, 1);
        AddFormField(form, "End-Datum", state.endDate, 0, 2);
        AddFormField(form, "End-Uhrzeit", state.endTime, 0, 3);

        ShowOverlay("Fahrzeug reservieren", new VerticalStackLayout
        {
            Spacing = 12,
            Children = { SelectionColumns("Fahrzeug", state.search, state.vehicleList, eventList), SectionTitle("Reservierung planen"), form }
        }, state.save, null, 1080, 680, closeText: "Abbrechen");
    }

    private sealed partial class VehicleOverlayState
    {
        public View_Brandschutzerziehung owner;
        public BrandschutzerziehungVeranstaltungReadDto? selectedEvent;
        public DatePicker startDate;
        public TimePicker startTime;
        public DatePicker endDate;
        public TimePicker endTime;
        public Button save;
        public CollectionView vehicleList;
        public Entry search;
        public List<FahrzeugReadDto>? allItems;
        public List<BrandschutzerziehungFahrzeugPlanItem> vehicleItems;
        public ObservableCollection<BrandschutzerziehungFahrzeugPlanItem> filteredVehicles;
        public BrandschutzerziehungFahrzeugPlanItem? selectedVehicle;
        public bool suppressAvailabilityRefresh;
        public int availabilityVersion;

        /// <summary>
        /// The pickers unlock with an event. Save additionally requires an available selected
        /// vehicle and an end at or after the start: on the same day, 10:00 to 09:00 keeps save
        /// disabled, while 10:00 to 10:00 allows it.
        /// </summary>
        public void UpdateInputState()
        {
            var hasEvent = selectedEvent != null;
            startDate.IsEnabled = hasEvent;
            startTime.IsEnabled = hasEvent;
            endDate.IsEnabled = hasEvent;
            endTime.IsEnabled = hasEvent;
            save.IsEnabled = selectedVehicle?.IsAvailable == true
                             && hasEvent && endDate.Date!.Value.Add(endTime.Time!.Value) >= startDate.Date!.Value.Add(startTime.Time!.Value);
        }

        /// <summary>
        /// Empty or whitespace search shows every vehicle. Otherwise a vehicle matches when
        /// fahrzeug_typ or fahrzeug_kennung contains the term, ignoring case. Results are sorted by
        /// type, then kennung.
        /// </summary>
        public void ApplyFilter()
        {
            var term = (search.Text ?? string.Empty).Trim();
            var filtered = vehicleItems
                .Where(item =>
                    string.IsNullOrWhiteSpace(term) ||
                    item.fahrzeug_typ?.Contains(term, StringComparison.OrdinalIgnoreCase) == true ||
                    item.fahrzeug_kennung?.Contains(term, StringComparison.OrdinalIgnoreCase) == true)
                .OrderBy(x => x.fahrzeug_typ)
                .ThenBy(x => x.fahrzeug_kennung)
                .ToList();

            // Refills the bound collection in place, so the vehicle list updates without
            // rebinding.
            filteredVehicles.Clear();
            foreach (var item in filtered)
                filteredVehicles.Add(item);
        }

        public void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }
    }
    #endregion

}
