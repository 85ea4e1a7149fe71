/*
 * Builds and shows two overlays that tie a resource to an event: one lends an inventory item, the
 * other reserves an active vehicle. Each method first loads its items and the events from stores,
 * and shows an alert and stops if either load fails. It then builds a searchable list on the left,
 * an event list on the right and a date/time form below. The event handlers share the selection
 * and picker state through captured local variables. The save button reads that state, writes a
 * record through a store, calls RenderAsync and then ClosePopup; the vehicle overlay also
 * re-checks availability before it writes.
 */
using System.Collections.ObjectModel;
using FireDB.Models;

namespace FireDB.Views;

public partial class View_Brandschutzerziehung : ContentView
{
    /// <summary>
    /// Lets the user pick an item and an event and saves a loan for the chosen period and amount.
    /// The pickers, the amount field and save stay disabled until an item is selected.
    /// </summary>
    private async void ShowMaterialOverlay()
    {
        // The load below reassigns this variable, and the search handler captures it, so searches
        // always filter the loaded list.
        var allItems = new List<MaterialVerleihGegenstandReadDto>();
        FireDB.Models.BrandschutzerziehungVeranstaltungReadDto? selectedItemEvent = null;
        MaterialVerleihGegenstandReadDto? selectedItem = null;
        FireDB.Models.BrandschutzerziehungVeranstaltungReadDto? selectedEvent = null;
        ObservableCollection<MaterialVerleihGegenstandReadDto> filteredItems;
        List<FireDB.Models.BrandschutzerziehungVeranstaltungReadDto> allEvents;

        try
        {
            // Both loads share one try, so a failure in either shows its message and returns
            // before any overlay is built.
            allItems = await _materialStore.GetAllAsync();
            allEvents = await _store.GetAlleVeranstaltungenAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Material", ex.Message, "OK");
            return;
        }

        selectedItem = null;
        selectedEvent = null;
        // This instance is the list's ItemsSource. It starts sorted by name, but the search
        // handler refills it in the order of allItems as the store returned it.
        filteredItems = new ObservableCollection<MaterialVerleihGegenstandReadDto>(
            allItems.OrderBy(x => x.bezeichnung));
        // Events are ordered by date, then by subject.
        var allEventList = new ObservableCollection<FireDB.Models.BrandschutzerziehungVeranstaltungReadDto>(
            allEvents.OrderBy(x => x.datum).ThenBy(x => x.betreff));

        var search = EntryField();
        search.Placeholder = "Material suchen";
        // The default period runs from today 00:01 to today 23:59, so it already satisfies start <
        // end before the user changes anything.
        var startDate = new DatePicker { Date = DateTime.Today, Format = "dd.MM.yy", IsEnabled = false };
        var startTime = new TimePicker { Time = new TimeSpan(0, 1, 0), Format = "HH:mm", IsEnabled = false };
        var endDate = new DatePicker { Date = DateTime.Today, Format = "dd.MM.yy", IsEnabled = false };
        var endTime = new TimePicker { Time = new TimeSpan(23, 59, 0), Format = "HH:mm", IsEnabled = false };
        var anzahl = EntryField();
        anzahl.Placeholder = "Anzahl";
        anzahl.Keyboard = Keyboard.Numeric;
        // The amount defaults to 1 and stays text until the save click parses it.
        anzahl.Text = "1";
        anzahl.IsEnabled = false;
        // Save starts disabled, and only the date/time handlers attached on selection can enable
        // it.
        var save = new Button
        {
            Text = "Speichern",
            Style = TryGetStyle(StylePopupPrimary),
            IsEnabled = false
        };

        // Matches case-insensitively as a substring against name, identifier and category. An
        // empty or whitespace-only search matches every item, because Contains("") is true. For
        // example, typing " Helm" trims and lowers to "helm" and keeps any item whose name,
        // identifier or category contains it.
        search.TextChanged += (_, _) =>
        {
            var lower = (search.Text ?? string.Empty).Trim().ToLowerInvariant();
            var matches = allItems.Where(x =>
                x.bezeichnung.ToLowerInvariant().Contains(lower)
                || x.eindeutige_kennung.ToLowerInvariant().Contains(lower)
                || x.kategorie_bezeichnung.ToLowerInvariant().Contains(lower));
            // The collection is cleared and refilled in place rather than replaced, so the
            // CollectionView bound to this same instance receives the change notifications.
            filteredItems.Clear();
            foreach (var item in matches)
                filteredItems.Add(item);
        };

        var materialList = new CollectionView
        {
            ItemsSource = filteredItems,
            SelectionMode = SelectionMode.Single,
            HeightRequest = 320,
            EmptyView = EmptyLabel("Keine Gegenstände gefunden."),
            ItemTemplate = new DataTemplate(() =>
            {
                // Each row has a bold title label and a subtitle label, filled in code rather than
                // through bindings.
                var itemLayout = new VerticalStackLayout { Spacing = 2, Padding = new Thickness(10, 6) };
                itemLayout.Children.Add(BodyLabel(size: 12, bold: true));
                itemLayout.Children.Add(BodyLabel());
                ((Label)itemLayout.Children[0]).HorizontalOptions = LayoutOptions.Fill;
                ((Label)itemLayout.Children[1]).HorizontalOptions = LayoutOptions.Fill;
                ((Label)itemLayout.Children[0]).HorizontalTextAlignment = TextAlignment.Start;
                ((Label)itemLayout.Children[1]).HorizontalTextAlignment = TextAlignment.Start;
                // This runs whenever the row container gets an item, including a recycled one. A
                // context that is not a material DTO, such as null, leaves the labels unchanged.
                itemLayout.BindingContextChanged += (_, _) =>
                {
                    if (itemLayout.BindingContext is not MaterialVerleihGegenstandReadDto viewModel)
                        return;

                    var titleLabel = (Label)itemLayout.Children[0];
                    var subtitleLabel = (Label)itemLayout.Children[1];
                    titleLabel.Text = viewModel.bezeichnung;
                    subtitleLabel.Text = $"{viewModel.kategorie_bezeichnung} · {viewModel.eindeutige_kennung}";
                };
                return itemLayout;
            })
        };
        materialList.SelectionChanged += (_, _) =>
        {
            // Clearing the selection or selecting a non-DTO yields null and takes the disabling
            // branch below.
            selectedItem = materialList.SelectedItem is MaterialVerleihGegenstandReadDto item ? item : null;
            if (selectedItem != null)
            {
                startDate.IsEnabled = true;
                startTime.IsEnabled = true;
                endDate.IsEnabled = true;
                endTime.IsEnabled = true;
                anzahl.IsEnabled = true;
                // Selecting an item leaves save disabled. Save becomes enabled only when one of
                // the date/time handlers below runs and finds a valid period.
                save.IsEnabled = false;

                // Each of these four handlers joins date and time into one Unspecified-kind
                // DateTime per end and enables save only if start is strictly earlier. For
                // example, 10:00 to 09:00 on the same day disables save, and so do equal values.
                startDate.DateSelected += (_, _) =>
                {
                    var start = DateTime.SpecifyKind(startDate.Date ?? DateTime.MinValue, DateTimeKind.Unspecified).Add(startTime.Time ?? new TimeSpan(0, 1, 0));
                    var end = DateTime.SpecifyKind(endDate.Date ?? DateTime.MaxValue, DateTimeKind.Unspecified).Add(endTime.Time ?? new TimeSpan(23, 59, 0));

                    if (start < end)
                        save.IsEnabled = true;
                    else
                        save.IsEnabled = false;
                };

                endDate.DateSelected += (_, _) =>
                {
                    var start = DateTime.SpecifyKind(startDate.Date ?? DateTime.MinValue, DateTimeKind.Unspecified).Add(startTime.Time ?? new TimeSpan(0, 1, 0));
                    var end = DateTime.SpecifyKind(endDate.Date ?? DateTime.MaxValue, DateTimeKind.Unspecified).Add(endTime.Time ?? new TimeSpan(23, 59, 0));

                    if (start < end)
                        save.IsEnabled = true;
                    else
                        save.IsEnabled = false;
                };


                // A time change arrives as a generic PropertyChanged, so only the Time property
                // triggers the check.
                startTime.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(TimePicker.Time))
                    {
                        var start = DateTime.SpecifyKind(startDate.Date ?? DateTime.MinValue, DateTimeKind.Unspecified).Add(startTime.Time ?? new TimeSpan(0, 1, 0));
                        var end = DateTime.SpecifyKind(endDate.Date ?? DateTime.MaxValue, DateTimeKind.Unspecified).Add(endTime.Time ?? new TimeSpan(23, 59, 0));

                        if (start < end)
                            save.IsEnabled = true;
                        else
                            save.IsEnabled = false;

                    }
                };
                endTime.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(TimePicker.Time))
                    {
                        var start = DateTime.SpecifyKind(startDate.Date ?? DateTime.MinValue, DateTimeKind.Unspecified).Add(startTime.Time ?? new TimeSpan(0, 1, 0));
                        var end = DateTime.SpecifyKind(endDate.Date ?? DateTime.MaxValue, DateTimeKind.Unspecified).Add(endTime.Time ?? new TimeSpan(23, 59, 0));

                        if (start < end)
                            save.IsEnabled = true;
                        else
                            save.IsEnabled = false;
                    }
                };
            }
            else
            {
                // Without an item, the whole form and save are disabled again.
                startDate.IsEnabled = false;
                startTime.IsEnabled = false;
                endDate.IsEnabled = false;
                endTime.IsEnabled = false;
                anzahl.IsEnabled = false;
                save.IsEnabled = false;

            }
        };

        // BindCalendarLabel builds the event rows.
        var eventList = new CollectionView
        {
            ItemsSource = allEventList,
            SelectionMode = SelectionMode.Single,
            HeightRequest = 365,
            EmptyView = EmptyLabel("Keine Veranstaltungen gefunden."),
            ItemTemplate = new DataTemplate(() => BindCalendarLabel())
        };
        // The event selection is only stored and does not change whether save is enabled. The
        // click handler therefore checks it itself.
        eventList.SelectionChanged += (_, _)
            => selectedEvent = eventList.SelectedItem is FireDB.Models.BrandschutzerziehungVeranstaltungReadDto item ? item : null;

        // Two equal columns: the item list on the left, the event list in column 1.
        var layout = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 12
        };
        layout.Children.Add(new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                SectionTitle("Material"),
                search,
                materialList
            }
        });

        var veranstaltungSection = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                SectionTitle("Veranstaltung"),
                eventList
            }
        };
        Grid.SetColumn(veranstaltungSection, 1);
        layout.Children.Add(veranstaltungSection);

        // Two auto-height rows of three equal columns. Row 0 holds the loan date, time and amount,
        // row 1 the return date and time, and the third cell of row 1 stays empty.
        var form = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto } },
            ColumnSpacing = 12,
            RowSpacing = 8
        };
        AddFormField(form, "Ausleihdatum", startDate, 0, 0);
        AddFormField(form, "Ausleihzeit", startTime, 0, 1);
        AddFormField(form, "Anzahl", anzahl, 0, 2);
        AddFormField(form, "Rückgabedatum", endDate, 1, 0);
        AddFormField(form, "Rückgabezeit", endTime, 1, 1);

        save.Clicked += async (_, _) =>
        {
            // Without an event the click does nothing and shows no message.
            if (selectedEvent is null)
                return;

            try
            {
                if (selectedItem == null)
                    return;

                // UInt32.Parse throws on empty, non-numeric or negative text. The catch below
                // reports that as a save failure and keeps the popup open.
                var selectedAnzahl = UInt32.Parse(anzahl.Text);

                // The record combines the item, the period from the pickers, the event's id,
                // subject, date and time, and the amount. The second-to-last count is the
                // acquisition count minus the requested amount, so 10 acquired and 3 requested
                // gives 7. The .Value reads throw if a picker has no value, and the catch reports
                // that.
                await _materialStore.AddAsync(new MaterialVerleihReadDto(

                        -1,
                        selectedItem.id,
                        selectedItem.bezeichnung,
                        DateTime.SpecifyKind(startDate.Date.Value, DateTimeKind.Unspecified).Add(startTime.Time.Value),
                        DateTime.SpecifyKind(endDate.Date.Value, DateTimeKind.Unspecified).Add(endTime.Time.Value),
                        selectedEvent.id,
                        selectedEvent.betreff,
                        selectedEvent.datum,
                        selectedEvent.zeit,
                        (short)selectedAnzahl,
                        true,
                        null,
                        null,
                        (short?)selectedItem.verfuegbaranzahl,
                        (short)(selectedItem.anschaffungsanzahl - selectedAnzahl),
                        selectedItem.kategorie_bezeichnung));

                // The view re-renders before the popup closes, so the new loan is visible
                // afterwards. On any exception neither call runs.
                await RenderAsync();
                ClosePopup();

            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Material konnte nicht gespeichert werden.", ex.Message, "OK");
            }
        };

        // The content is the two lists, a heading and the form, and the save button is passed in
        // as the overlay's action. All handlers are attached before this call.
        ShowOverlay("Material ausleihen", new VerticalStackLayout
        {
            Spacing = 12,
            Children = { layout, SectionTitle("Ausleihe planen"), form }
        }, save, null, 1080, 720, null, 0, "Abbrechen", null, true);

    }

    /// <summary>
    /// Reserves an active vehicle for an event. Availability is refreshed whenever the vehicle
    /// selection or the period changes, and the save click fetches availability again for the
    /// chosen period before it writes the reservation.
    /// </summary>
    private async void ShowFahrzeugOverlay()
    {
        // RefreshVehicleAvailabilityAsync increments this counter through the callback it
        // receives. The save click compares its snapshot of the counter to detect a refresh that
        // ran during its own request.
        var availabilityVersion = 0;
        // While this is true, the vehicle SelectionChanged handler returns at once.
        var suppressAvailabilityRefresh = false;
        var allItems = new List<FireDB.Models.FahrzeugReadDto>();
        FireDB.Models.FahrzeugReadDto? selectedVehicle = null;
        FireDB.Models.BrandschutzerziehungVeranstaltungReadDto? selectedEvent = null;
        List<BrandschutzerziehungFahrzeugPlanItem> vehicleItems;
        ObservableCollection<BrandschutzerziehungFahrzeugPlanItem> filteredVehicles;
        List<FireDB.Models.BrandschutzerziehungVeranstaltungReadDto> allEvents;

        try
        {
            // Only active vehicles are kept, ordered by type and then identifier. Search keeps
            // this order because it filters vehicleItems, which is built from this list.
            allItems = (await _fahrzeugStore.GetAllAsync())
                .Where(x => x.fahrzeug_aktiv)
                .OrderBy(x => x.fahrzeug_typ)
                .ThenBy(x => x.fahrzeug_kennung)
                .ToList();
            allEvents = await _store.GetAlleVeranstaltungenAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fahrzeug", ex.Message, "OK");
            return;
        }

        selectedVehicle = null;
        selectedEvent = null;
        // Every vehicle is wrapped in a plan item with a null second argument. The refresh
        // receives vehicleItems, so it covers all vehicles and not only the ones the search
        // currently shows.
        vehicleItems = allItems.Select(x => new BrandschutzerziehungFahrzeugPlanItem(x, null)).ToList();
        filteredVehicles = new ObservableCollection<BrandschutzerziehungFahrzeugPlanItem>(vehicleItems);
        var allEventList = new ObservableCollection<FireDB.Models.BrandschutzerziehungVeranstaltungReadDto>(
            allEvents.OrderBy(x => x.datum).ThenBy(x => x.betreff));

        var search = EntryField();
        search.Placeholder = "Fahrzeug suchen";
        // Unlike the item overlay, the pickers are enabled from the start, with the same default
        // of today 00:01 to 23:59.
        var startDate = new DatePicker { Date = DateTime.Today, Format = "dd.MM.yy", IsEnabled = true };
        var startTime = new TimePicker { Time = new TimeSpan(0, 1, 0), Format = "HH:mm", IsEnabled = true };
        var endDate = new DatePicker { Date = DateTime.Today, Format = "dd.MM.yy", IsEnabled = true };
        var endTime = new TimePicker { Time = new TimeSpan(23, 59, 0), Format = "HH:mm", IsEnabled = true };
        var save = new Button
        {
            Text = "Speichern",
            Style = TryGetStyle(StylePopupPrimary),
            IsEnabled = false
        };

        // Matches case-insensitively as a substring on identifier, type and fahrzeug_ortman, and
        // refills the bound collection in place.
        search.TextChanged += (_, _) =>
        {
            var lower = (search.Text ?? string.Empty).Trim().ToLowerInvariant();
            var matches = vehicleItems.Where(x =>
                x.Vehicle.fahrzeug_kennung.ToLowerInvariant().Contains(lower)
                || x.Vehicle.fahrzeug_typ.ToLowerInvariant().Contains(lower)
                || x.Vehicle.fahrzeug_ortman.ToLowerInvariant().Contains(lower));
            filteredVehicles.Clear();
            foreach (var item in matches)
                filteredVehicles.Add(item);
        };

        // A single local function gives every trigger the same pickers, the full item list and the
        // counter-incrementing callback.
        Task RefreshAvailabilityAsync()
            => RefreshVehicleAvailabilityAsync(vehicleItems, startDate, startTime, endDate, endTime, () => availabilityVersion++);

        var vehicleList = new CollectionView
        {
            ItemsSource = filteredVehicles,
            SelectionMode = SelectionMode.Single,
            HeightRequest = 320,
            EmptyView = EmptyLabel("Keine Fahrzeuge gefunden."),
            ItemTemplate = new DataTemplate(() => BindCheckableVehicleLayout())
        };
        // The handler stores the vehicle, recomputes the save state and then refreshes
        // availability for the current period.
        vehicleList.SelectionChanged += async (_, _) =>
            {
                if (suppressAvailabilityRefresh)
                    return;

                selectedVehicle = vehicleList.SelectedItem is BrandschutzerziehungFahrzeugPlanItem item
                    ? item.Vehicle
                    : null;
                // The save state depends only on CanSave. That check requires neither an event nor
                // start < end, so the click handler checks the event itself.
                save.IsEnabled = CanSave();
                await RefreshAvailabilityAsync();
            };

        var eventList = new CollectionView
        {
            ItemsSource = allEventList,
            SelectionMode = SelectionMode.Single,
            HeightRequest = 365,
            EmptyView = EmptyLabel("Keine Veranstaltungen gefunden."),
            ItemTemplate = new DataTemplate(() => BindCalendarLabel())
        };
        // The event selection is only stored, as in the item overlay.
        eventList.SelectionChanged += (_, _)
            => selectedEvent = eventList.SelectedItem is FireDB.Models.BrandschutzerziehungVeranstaltungReadDto item ? item : null;

        // Any change to the period triggers a refresh, but these handlers do not recompute
        // save.IsEnabled.
        startDate.DateSelected += async (_, _) => await RefreshAvailabilityAsync();
        endDate.DateSelected += async (_, _) => await RefreshAvailabilityAsync();
        startTime.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName == nameof(TimePicker.Time))
                await RefreshAvailabilityAsync();
        };
        endTime.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName == nameof(TimePicker.Time))
                await RefreshAvailabilityAsync();
        };

        var layout = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 12
        };
        layout.Children.Add(new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                SectionTitle("Fahrzeug"),
                search,
                vehicleList
            }
        });

        var veranstaltungSection = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                SectionTitle("Veranstaltung"),
                eventList
            }
        };
        Grid.SetColumn(veranstaltungSection, 1);
        layout.Children.Add(veranstaltungSection);

        // One row of four equal columns: start date, start time, end date, end time.
        var form = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
            ColumnSpacing = 12,
            RowSpacing = 8
        };
        AddFormField(form, "Start-Datum", startDate, 0, 0);
        AddFormField(form, "Start-Uhrzeit", startTime, 0, 1);
        AddFormField(form, "End-Datum", endDate, 0, 2);
        AddFormField(form, "End-Uhrzeit", endTime, 0, 3);

        save.Clicked += async (_, _) =>
        {
            // Without both a vehicle and an event the click does nothing and shows no message.
            if (selectedVehicle is null || selectedEvent is null)
                return;

            try
            {
                // The counter is read before awaiting. If a refresh ran in the meantime, the
                // selection or period may differ from what the user saw, so the click stops and
                // asks the user to check and save again.
                var availabilityRequestVersion = availabilityVersion;
                // Both values are built from the picker date plus time with Unspecified kind.
                // .Value throws if a picker is empty, and the catch reports that.
                var startUtc = DateTime.SpecifyKind(startDate.Date.Value, DateTimeKind.Unspecified).Add(startTime.Time.Value);
                var endUtc = DateTime.SpecifyKind(endDate.Date.Value, DateTimeKind.Unspecified).Add(endTime.Time.Value);
                // Availability is fetched fresh for exactly this period instead of relying on what
                // the list currently shows.
                var availability = await _fahrzeugStore.GetVerfuegbarkeitAsync(startUtc, endUtc);

                if (availabilityRequestVersion != availabilityVersion)
                {
                    await _mainPage.DisplayAlert(
                        "Fahrzeug geändert",
                        "Die Auswahl wurde geändert. Bitte Verfügbarkeit prüfen und erneut speichern.",
                        "OK");
                    return;
                }

                // The save is blocked only if the selected vehicle appears in the result with
                // verfuegbar false. A vehicle missing from the result passes the check.
                if (availability.Any(x => x.fahrzeug_id == selectedVehicle.fahrzeug_id && !x.verfuegbar))
                {
                    await _mainPage.DisplayAlert(
                        "Nicht verfügbar",
                        $"{GetFullVehicleLabel(selectedVehicle)} ist im gewählten Zeitraum belegt.",
                        "OK");
                    return;
                }

                // The reservation links vehicle and event for the period, and its reason text is
                // built from the event subject.
                await _fahrzeugStore.AddReservierungAsync(new FireDB.Models.FahrzeugReservierung
                {
                    fahrzeug_id = selectedVehicle.fahrzeug_id,
                    ereignis_id = selectedEvent.id,
                    ereignis_betreff = selectedEvent.betreff,
                    reserviert_von = startUtc,
                    reserviert_bis = endUtc,
                    grund = $"Veranstaltung: {selectedEvent.betreff}"
                });
                // The view re-renders before the popup closes. On any exception the popup stays
                // open and shows the alert.
                await RenderAsync();
                ClosePopup();
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Fahrzeug konnte nicht gespeichert werden.", ex.Message, "OK");
            }
        };

        ShowOverlay("Fahrzeug reservieren", new VerticalStackLayout
        {
            Spacing = 12,
            Children = { layout, SectionTitle("Reservierung planen"), form }
        }, save, null, 1080, 680, null, 0, "Abbrechen", null, true);

        // True once a vehicle is selected and all four pickers hold a value. Being a local
        // function, it can be called from the selection handler above even though it is declared
        // at the end.
        bool CanSave()
            => selectedVehicle is not null
               && startDate.Date is not null
               && startTime.Time is not null
               && endDate.Date is not null
               && endTime.Time is not null;
    }
}
