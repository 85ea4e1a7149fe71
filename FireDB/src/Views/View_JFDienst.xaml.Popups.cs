using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using FireDB;
using FireDB.Controls;
using FireDB.Models;
using FireDB.Shared;
using FireDB.Services;


namespace FireDB.Views;

public partial class View_JFDienst
{
    /// <summary>
    /// Opens the overlay for booking one material item against a JF/KF term of the given planning
    /// kind. Load failures show an alert and return before any overlay is built.
    /// </summary>
    private async Task ShowMaterialOverlayAsync(JfPlanungsart planungsart = JfPlanungsart.Veranstaltung)
    {
        List<JfPlanungTermin> allTerms;
        List<MaterialVerleihGegenstandReadDto> allItems;
        try
        {
            var items = await _materialStore.GetAllAsync();
            allItems = items.OrderBy(x => x.bezeichnung).ToList();
            allTerms = planungsart switch
            {
                JfPlanungsart.Dienst => (await _store.GetDiensteAsync()).Select(JfPlanungTermin.FromDienst).ToList(),
                JfPlanungsart.Lehrgang => (await _store.GetLehrgaengeAsync()).Select(JfPlanungTermin.FromLehrgang).ToList(),
                _ => (await _store.GetVeranstaltungenAsync()).Select(JfPlanungTermin.FromVeranstaltung).ToList(),
            };
            // Only youth and children's groups are offered here, compared case-insensitively. The
            // vehicle overlay lists terms of every group.
            allTerms = allTerms
                .Where(x => string.Equals(x.gruppenart, "Jugendfeuerwehr", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(x.gruppenart, "Kinderfeuerwehr", StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.datum)
                .ThenBy(x => x.betreff)
                .ToList();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Material", ex.Message, "OK");
            return;
        }

        MaterialVerleihGegenstandReadDto? selectedItem = null;
        // The id comes only from the page selection of the same planning kind, so a selected
        // Dienst is ignored when Veranstaltungen are being listed.
        var selectedTermId = planungsart switch
        {
            JfPlanungsart.Dienst => _selectedDienst?.dienst_id,
            JfPlanungsart.Lehrgang => _selectedLehrgang?.lehrgang_id,
            _ => _selectedVeranstaltung?.veranstaltung_id,
        };
        // Preselects the term that matches the one currently selected on the page, falling back to
        // the earliest term. It stays null only when no term survived the filter, and the save
        // handler must then reject the booking.
        var selectedEvent = allTerms.FirstOrDefault(x => x.id == selectedTermId) ?? allTerms.FirstOrDefault();
        var filteredItems = new ObservableCollection<MaterialVerleihGegenstandReadDto>(allItems);
        var events = new ObservableCollection<JfPlanungTermin>(allTerms);

        var search = EntryField();
        search.Placeholder = "Material suchen";
        // The pickers are read-only. Dates follow the selected term, and the default times 00:01
        // to 23:59 cover the whole day.
        var startDate = new DatePicker { Date = DateTime.Today, Format = "dd.MM.yy", IsEnabled = false };
        var startTime = new TimePicker { Time = new TimeSpan(0, 1, 0), Format = "HH:mm", IsEnabled = false };
        var endDate = new DatePicker { Date = DateTime.Today, Format = "dd.MM.yy", IsEnabled = false };
        var endTime = new TimePicker { Time = new TimeSpan(23, 59, 0), Format = "HH:mm", IsEnabled = false };
        var anzahl = EntryField();
        anzahl.Placeholder = "Anzahl";
        anzahl.Keyboard = Keyboard.Numeric;
        anzahl.Text = "1";
        anzahl.IsEnabled = false;
        var save = new Button { Text = "Speichern", Style = TryGetStyle(StylePopupPrimary), IsEnabled = false };
        CollectionView? materialList = null;
        var booking = new MaterialBookingState { view = this, planungsart = planungsart, anzahl = anzahl, startDate = startDate, startTime = startTime, endDate = endDate, endTime = endTime };

        void ApplyFilter()
        {
            var term = (search.Text ?? "").Trim();
            filteredItems.Clear();
            foreach (var x in allItems.Where(x => term.Length == 0 || (x.bezeichnung?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)))
                filteredItems.Add(x);
        }

        // The booking form opens once an item and a term are chosen; saving needs a count of at least 1.
        void ValidateForm()
        {
            booking.selectedItem = selectedItem;
            booking.selectedEvent = selectedEvent;
            anzahl.IsEnabled = selectedItem != null && selectedEvent != null;
            save.IsEnabled = anzahl.IsEnabled && int.TryParse(anzahl.Text?.Trim(), out var n) && n > 0;
        }

        void EventSelected(JfPlanungTermin? item)
        {
            if (item != null)
                startDate.Date = endDate.Date = DateTime.TryParse(item.datum, out var d) ? d : DateTime.Today;
            ValidateForm();
        }

        search.TextChanged += (_, _) => ApplyFilter();
        anzahl.TextChanged += (_, _) => ValidateForm();

        materialList = new CollectionView
        {
            ItemsSource = filteredItems,
            SelectionMode = SelectionMode.Single,
            HeightRequest = 320,
            EmptyView = new Label { Text = "Keine Gegenstände gefunden.", TextColor = MutedText },
            ItemTemplate = new DataTemplate(BuildMaterialPlanCard)
        };
        materialList.SelectionChanged += (_, e) =>
        {
            selectedItem = e.CurrentSelection.FirstOrDefault() as MaterialVerleihGegenstandReadDto;
            ValidateForm();
        };

        var eventList = new CollectionView
        {
            ItemsSource = events,
            SelectionMode = SelectionMode.Single,
            SelectedItem = selectedEvent,
            HeightRequest = 365,
            EmptyView = new Label { Text = "Keine JF-/KF-" + PlanungsartMehrzahl(planungsart) + " gefunden.", TextColor = MutedText },
            ItemTemplate = new DataTemplate(BuildPlanungTerminSelectionCard)
        };
        eventList.SelectionChanged += (_, e) =>
        {
            selectedEvent = e.CurrentSelection.FirstOrDefault() as JfPlanungTermin;
            if (selectedEvent != null)
            {
                // Start and end are both set to the term's single date. If the date cannot be
                // parsed, today is used instead of leaving the previous term's date.
                startDate.Date = DateTime.TryParse(selectedEvent.datum, out var von) ? von : DateTime.Today;
                endDate.Date = DateTime.TryParse(selectedEvent.datum, out var bis) ? bis : DateTime.Today;
            }
            ValidateForm();
        };

        var left = new VerticalStackLayout
        {
            Spacing = 8,
            Children = { SectionTitle("Material"), search, materialList }
        };
        var centerColumn = new VerticalStackLayout
        {
            Spacing = 8,
            Children = { SectionTitle(PlanungsartTitel(planungsart)), eventList }
        };
        Grid.SetColumn(centerColumn, 1);

        var columns = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 12,
            Children = { left, centerColumn }
        };

        var form = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            },
            ColumnSpacing = 12,
            RowSpacing = 8
        };

        AddFormField(form, "Ausleihdatum", startDate, 0, 0);
        AddFormField(form, "Ausleihzeit", startTime, 0, 1);
        AddFormField(form, "Anzahl", anzahl, 0, 2);
        AddFormField(form, "Rückgabedatum", endDate, 1, 0);
        AddFormField(form, "Rückgabezeit", endTime, 1, 1);

        save.Clicked += booking.OnSaveClicked;
#if SECOND_COPY
        save.Clicked += async (_, _) =>
        {
            if (selectedItem == null)
            {
                await _mainPage.DisplayAlert("Fehlende Eingabe", "Bitte wähle einen Gegenstand aus.", "OK");
                return;
            }
            if (selectedEvent == null)
            {
                await _mainPage.DisplayAlert("Fehlende Eingabe", "Bitte wähle eine JF-/KF-" + PlanungsartMehrzahl(planungsart) + " aus.", "OK");
                return;
            }
            // The trimmed text must be a whole number of at least 1. Empty text, "abc", "0" and
            // "-2" are all rejected here.
            if (!int.TryParse(anzahl.Text?.Trim(), out var bestellteAnzahl) || bestellteAnzahl <= 0)
            {
                await _mainPage.DisplayAlert("Fehlende Eingabe", "Bitte gib eine Anzahl eintragen.", "OK");
                return;
            }

            // On any failure the overlay stays open, so the user can retry without entering
            // everything again.
            try
            {
                var created = await _materialStore.BookForEventAsync(
                    selectedItem,
                    selectedEvent.laufendeId,
                    startDate.Date,
                    startTime.Time,
                    endDate.Date,
                    endTime.Time,
                    bestellteAnzahl);
                // The booking is already stored when this runs. If the history post throws, the
                // catch shows an error and the overlay stays open with the booking saved.
                await PostPlanningHistoryAsync(
                    planungsart,
                    selectedEvent.laufendeId,
                    BuildHistoryTitle(created),
                    AppTexts.History.MaterialPlannedDescription(selectedItem.bezeichnung, bestellteAnzahl));

                // The page selection is preferred when its id matches the booked term, so the
                // visible context is refreshed. Otherwise the term's own underlying object is
                // used. The Veranstaltung id is compared first, whatever planning kind is open.
                if (_selectedVeranstaltung?.veranstaltung_id == selectedEvent.laufendeId)
                    await EnsureSelectedEventContextAsync(_selectedVeranstaltung);
                else if (_selectedDienst?.dienst_id == selectedEvent.laufendeId && _selectedDienst != null)
                    await EnsureSelectedEventContextAsync(_selectedDienst);
                else if (_selectedLehrgang?.lehrgang_id == selectedEvent.laufendeId && _selectedLehrgang != null)
                    await EnsureSelectedEventContextAsync(_selectedLehrgang);
                else if (selectedEvent.veranstaltung is not null)
                    await EnsureSelectedEventContextAsync(selectedEvent.veranstaltung);
                else if (selectedEvent.dienst is not null)
                    await EnsureSelectedEventContextAsync(selectedEvent.dienst);
                else if (selectedEvent.lehrgang is not null)
                    await EnsureSelectedEventContextAsync(selectedEvent.lehrgang);
                // The page is reloaded before the overlay closes, so the new booking is visible
                // once it disappears.
                await LoadPageAsync();

                await HideFormOverlayAsync();
                await ShowOverlayMessage("Gespeichert", "Die Materialausleihe wurde für die JF-/KF-" + PlanungsartMehrzahl(planungsart) + " eingetragen.");
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Material", ex.Message, "OK");
            }
        };

#endif
        // Runs once before the overlay is shown, so the preselected term fills the form the same
        // way a manual selection would.
        EventSelected(selectedEvent);
        var content = new VerticalStackLayout
        {
            Spacing = 12,
            Children = { columns, SectionTitle("Ausleihe planen"), form }
        };
        ShowOverlay("Material für " + PlanungsartTitel(planungsart) + " ausleihen", content, 1080, 720, save);
    }


    /// <summary>
    /// Opens the overlay for reserving an active vehicle for a term of the given kind. It shares
    /// the layout and save flow of the material overlay.
    /// </summary>
    private async Task ShowFahrzeugOverlayAsync(JfPlanungsart planungsart = JfPlanungsart.Veranstaltung)
    {
        List<JfPlanungTermin> allTerms;
        List<FahrzeugReadDto> allVehicles;
        try
        {
            var allFz = await _fahrzeugStore.GetAllAsync();
            // Only active vehicles with a non-blank id are listed. The reservation request below
            // depends on that id being present.
            allVehicles = allFz
                .Where(x => x.fahrzeug_aktiv && !string.IsNullOrWhiteSpace(x.fahrzeug_id))
                .OrderBy(x => x.fahrzeug_typ)
                .ThenBy(x => x.fahrzeug_kennung)
                .ToList();
            allTerms = planungsart switch
            {
                JfPlanungsart.Dienst => (await _store.GetDiensteAsync()).Select(JfPlanungTermin.FromDienst).ToList(),
                JfPlanungsart.Lehrgang => (await _store.GetLehrgaengeAsync()).Select(JfPlanungTermin.FromLehrgang).ToList(),
                _ => (await _store.GetVeranstaltungenAsync()).Select(JfPlanungTermin.FromVeranstaltung).ToList(),
            };
            // Terms are sorted by the raw datum text and then by subject, so the order is only
            // chronological if that text sorts that way.
            allTerms = allTerms.OrderBy(x => x.datum).ThenBy(x => x.betreff).ToList();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fahrzeug", ex.Message, "OK");
            return;
        }

        FahrzeugReadDto? selectedVehicle = null;
        var selectedTermId = planungsart switch
        {
            JfPlanungsart.Dienst => _selectedDienst?.dienst_id,
            JfPlanungsart.Lehrgang => _selectedLehrgang?.lehrgang_id,
            _ => _selectedVeranstaltung?.veranstaltung_id,
        };
        // Uses the same preselection rule as the material overlay: the matching page selection,
        // else the first term, else null.
        var selectedEvent = allTerms.FirstOrDefault(x => x.id == selectedTermId) ?? allTerms.FirstOrDefault();
        var vehicleItems = new List<JfDienstFahrzeugPlanItem>();
        var filteredVehicles = new ObservableCollection<JfDienstFahrzeugPlanItem>();
        var events = new ObservableCollection<JfPlanungTermin>(allTerms);
        var availabilityVersion = 0;
        var suppressAvailabilityRefresh = false;

        var search = EntryField();
        search.Placeholder = "Fahrzeug suchen";
        var startDate = new DatePicker { Date = DateTime.Today, Format = "dd.MM.yy", IsEnabled = false };
        var startTime = new TimePicker { Time = new TimeSpan(0, 1, 0), Format = "HH:mm", IsEnabled = false };
        var endDate = new DatePicker { Date = DateTime.Today, Format = "dd.MM.yy", IsEnabled = false };
        var endTime = new TimePicker { Time = new TimeSpan(23, 59, 0), Format = "HH:mm", IsEnabled = false };
        var save = new Button { Text = "Speichern", Style = TryGetStyle(StylePopupPrimary), IsEnabled = false };
        CollectionView? vehicleList = null;
        var reservation = new VehicleReservationState { view = this, planungsart = planungsart, allVehicles = allVehicles, selectedTermId = selectedTermId, vehicleItems = vehicleItems, filteredVehicles = filteredVehicles,
            search = search, startDate = startDate, startTime = startTime, endDate = endDate, endTime = endTime, save = save };

        search.TextChanged += reservation.OnSearchTextChanged;

        vehicleList = new CollectionView
        {
            ItemsSource = filteredVehicles,
            SelectionMode = SelectionMode.Single,
            HeightRequest = 320,
            EmptyView = new Label { Text = "Keine Fahrzeuge gefunden.", TextColor = MutedText },
            ItemTemplate = new DataTemplate(BuildFahrzeugPlanCard)
        };
        reservation.vehicleList = vehicleList;
        vehicleList.SelectionChanged += reservation.OnVehicleSelectionChanged;
#if SECOND_COPY
        vehicleList.SelectionChanged += (_, e) =>
        {
            selectedVehicle = e.CurrentSelection.FirstOrDefault() as FahrzeugReadDto;
            ValidateForm();
        };
#endif

        var eventList = new CollectionView
        {
            ItemsSource = events,
            SelectionMode = SelectionMode.Single,
            SelectedItem = selectedEvent,
            HeightRequest = 365,
            EmptyView = new Label { Text = "Keine " + PlanungsartMehrzahl(planungsart) + " gefunden.", TextColor = MutedText },
            ItemTemplate = new DataTemplate(BuildPlanungTerminSelectionCard)
        };
        eventList.SelectionChanged += reservation.OnEventSelectionChanged;
        startDate.DateSelected += reservation.OnStartDateChanged;
        endDate.DateSelected += reservation.OnEndDateChanged;
        startTime.PropertyChanged += reservation.OnStartTimePropertyChanged;
        endTime.PropertyChanged += reservation.OnEndTimePropertyChanged;
#if SECOND_COPY
        // Availability is refreshed before validation, so the form is checked against the new
        // term's dates.
        eventList.SelectionChanged += async (_, e) =>
        {
            selectedEvent = e.CurrentSelection.FirstOrDefault() as JfPlanungTermin;
            if (selectedEvent != null)
            {
                startDate.Date = DateTime.TryParse(selectedEvent.datum, out var von) ? von : DateTime.Today;
                endDate.Date = DateTime.TryParse(selectedEvent.datum, out var bis) ? bis : DateTime.Today;
            }
            await RefreshAvailabilityAsync();
            ValidateForm();
        };

        // Any change to the time window triggers a fresh availability lookup.
        startDate.DateSelected += async (_, _) => await RefreshAvailabilityAsync();
        endDate.DateSelected += async (_, _) => await RefreshAvailabilityAsync();
        // Time changes are observed through PropertyChanged, filtered to the Time property.
        startTime.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName == "Time")
                await RefreshAvailabilityAsync();
        };
        endTime.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName == "Time")
                await RefreshAvailabilityAsync();
        };
#endif

        var left = new VerticalStackLayout
        {
            Spacing = 8,
            Children = { SectionTitle("Fahrzeug"), search, vehicleList }
        };
        var centerColumn = new VerticalStackLayout
        {
            Spacing = 8,
            Children = { SectionTitle(PlanungsartTitel(planungsart)), eventList }
        };
        Grid.SetColumn(centerColumn, 1);

        var columns = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 12,
            Children = { left, centerColumn }
        };

        var form = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 12
        };

        AddFormField(form, "Start-Datum", startDate, 0, 0);
        AddFormField(form, "Start-Uhrzeit", startTime, 0, 1);
        AddFormField(form, "End-Datum", endDate, 0, 2);
        AddFormField(form, "End-Uhrzeit", endTime, 0, 3);

        save.Clicked += reservation.ConfirmReservation_Clicked;
#if SECOND_COPY
        save.Clicked += async (_, _) =>
        {
            if (selectedVehicle == null)
            {
                await _mainPage.DisplayAlert("Fehlende Eingabe", "Bitte wähle ein Fahrzeug aus.", "OK");
                return;
            }
            if (selectedEvent == null)
            {
                await _mainPage.DisplayAlert("Fehlende Eingabe", "Bitte wähle eine " + PlanungsartMehrzahl(planungsart) + " aus.", "OK");
                return;
            }

            try
            {
                // A fixed "Reserviert" source status and "Geplant" status mark this as a planning
                // reservation. There is no operation number and no pause.
                var reservation = await _fahrzeugStore.CreateAsync(new FahrzeugReservierungInsertRequest
                {
                    fahrzeug_id = selectedVehicle.fahrzeug_id!,
                    QuelleStatus = "Reserviert",
                    Einsatznummer = "",
                    DatumVon = startDate.Date,
                    DatumBis = endDate.Date,
                    ZeitVon = startTime.Time,
                    ZeitBis = endTime.Time,
                    DatumPause = null,
                    ZeitPause = null,
                    Anlass = "Dienstplanung | " + AnlassPlanungsart(planungsart) + ": " + selectedEvent.betreff,
                    person_id = PruefungHelper.GetValidId(_context.username),
                    Status = "Geplant",
                    KmStand = selectedVehicle.fahrzeug_kmStand,
                    Bemerkungen = "JF-/KF-" + PlanungsartMehrzahl(planungsart) + ": " + selectedEvent.laufendeId + " | Resopool: " + (selectedVehicle.fahrzeug_resopool ? "Ja" : "Nein"),
                    LehrgangId = PlanungsartIdZuFolge(planungsart, selectedEvent.laufendeId)
                });
                await PostPlanningHistoryAsync(
                    planungsart,
                    selectedEvent.laufendeId,
                    BuildHistoryTitle(reservation),
                    AppTexts.History.VehiclePlannedDescription);
                if (_selectedVeranstaltung?.veranstaltung_id == selectedEvent.laufendeId)
                    await EnsureSelectedEventContextAsync(_selectedVeranstaltung);
                else if (_selectedDienst?.dienst_id == selectedEvent.laufendeId && _selectedDienst != null)
                    await EnsureSelectedEventContextAsync(_selectedDienst);
                else if (_selectedLehrgang?.lehrgang_id == selectedEvent.laufendeId && _selectedLehrgang != null)
                    await EnsureSelectedEventContextAsync(_selectedLehrgang);
                else if (selectedEvent.veranstaltung is not null)
                    await EnsureSelectedEventContextAsync(selectedEvent.veranstaltung);
                else if (selectedEvent.dienst is not null)
                    await EnsureSelectedEventContextAsync(selectedEvent.dienst);
                else if (selectedEvent.lehrgang is not null)
                    await EnsureSelectedEventContextAsync(selectedEvent.lehrgang);
                await LoadPageAsync();

                await HideFormOverlayAsync();
                await ShowOverlayMessage("Gespeichert", "Die Reservierung wurde für die JF-/KF-" + PlanungsartMehrzahl(planungsart) + " eingetragen.");
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Fahrzeug", ex.Message, "OK");
            }
        };
#endif
        var content = new VerticalStackLayout
        {
            Spacing = 12,
            Children = { columns, SectionTitle("Reservierung planen"), form }
        };
        // Awaited before the overlay opens, so the initial term's dates and availability are in
        // place when it becomes visible.
        await reservation.SelectEventAsync(selectedEvent);
        ShowOverlay("Fahrzeug für " + PlanungsartTitel(planungsart) + " reservieren", content, 1080, 680, save);
    }


}
