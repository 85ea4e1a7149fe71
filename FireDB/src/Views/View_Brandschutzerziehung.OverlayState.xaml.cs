using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Maui.Graphics;
using FireDB.Models;

namespace FireDB.Views;

public partial class View_Brandschutzerziehung : ContentView
{
    private sealed partial class VehicleOverlayState
    {

        /// <summary>
        /// Reloads vehicle conflicts for the chosen window and rebuilds the vehicle list. Several
        /// pickers can fire this in quick succession, so only the most recent call may apply its
        /// result.
        /// </summary>
        internal async System.Threading.Tasks.Task RefreshAvailabilityAsync()
        {
            // Skipped while an event selection is writing all four pickers at once, and when no
            // event is chosen, because a reservation always needs an event.
            if (suppressAvailabilityRefresh || selectedEvent == null)
            {
                return;
            }

            // Each call takes a new version number. A call whose await finishes after a newer call
            // has started sees a different version and drops its stale result.
            int version = ++availabilityVersion;
            // An end before the start is not queried. The selection is cleared instead, so an
            // inverted window can never be reserved. Equal start and end still passes.
            if (endDate.Date!.Value.Add(endTime.Time!.Value) < startDate.Date!.Value.Add(startTime.Time!.Value))
            {
                selectedVehicle = null;
                if (vehicleList is not null)
                {
                    vehicleList.SelectedItem = null;
                }

                UpdateInputState();
                return;
            }

            System.Collections.Generic.List<FireDB.Models.JfDienstFahrzeugKonfliktDto> availability;
            try
            {
                // The counter check must follow this await. Any picker change made meanwhile
                // raises the counter.
                availability = await owner._store.GetFahrzeugKonflikteAsync(startDate.Date!.Value, startTime.Time!.Value, endDate.Date!.Value, endTime.Time!.Value);
                if (version != availabilityVersion)
                {
                    return;
                }

                // Ids are compared case-insensitively. Only the first conflict per vehicle is
                // kept, so a vehicle with several overlapping bookings shows one of them.
                var byVehicle = availability
                    .GroupBy(x => x.fahrzeug_id, System.StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(x => x.Key, x => x.First(), System.StringComparer.OrdinalIgnoreCase);
                // Every known vehicle gets an entry. A vehicle with no conflict gets a null
                // conflict and is treated by the plan item as it sees fit. A null id is looked up
                // as an empty key.
                vehicleItems = allItems.Select(vehicle =>
                    {
                        byVehicle.TryGetValue(vehicle.fahrzeug_id ?? "", out var conflict);
                        return new View_Brandschutzerziehung.BrandschutzerziehungFahrzeugPlanItem(vehicle, conflict);
                    })
                    .ToList();

                // The previous choice survives only if the same vehicle is still available in the
                // new window. Otherwise the selection becomes null rather than pointing at a
                // booked vehicle.
                if (selectedVehicle != null)
                {
                    selectedVehicle = vehicleItems.FirstOrDefault(x =>
                        x.IsAvailable && string.Equals(x.fahrzeug_id, selectedVehicle.fahrzeug_id, System.StringComparison.OrdinalIgnoreCase));
                }

                // The list must be rebuilt before the selection is reassigned, so that the
                // selected item is an instance from the new list.
                ApplyFilter();
                if (vehicleList is not null)
                {
                    vehicleList.SelectedItem = selectedVehicle;
                }

                UpdateInputState();
            }
            catch (System.Exception ex)
            {
                await owner._mainPage.DisplayAlert("Fahrzeug", ex.Message, "OK");
            }
        }

        internal object CreateVehicleTemplate() => owner.BuildFahrzeugSelectionCard();

        internal void OnVehicleSelectionChanged(object a, Microsoft.Maui.Controls.SelectionChangedEventArgs e)
        {
            var selected = e.CurrentSelection.OfType<View_Brandschutzerziehung.BrandschutzerziehungFahrzeugPlanItem>().FirstOrDefault();
            // Booked vehicles stay visible but cannot be selected. Choosing one clears the
            // selection, which raises this handler again with an empty selection.
            if (selected != null && !selected.IsAvailable)
            {
                selectedVehicle = null;
                vehicleList.SelectedItem = null;
            }
            else
            {
                selectedVehicle = selected;
            }
            UpdateInputState();
        }

        internal object CreateEventTemplate() => owner.BuildEventSelectionCard();

        /// <summary>
        /// Async void because this is an event handler. Exceptions from the refresh are caught
        /// there rather than reaching the caller.
        /// </summary>
        internal async void OnEventSelectionChanged(object a, Microsoft.Maui.Controls.SelectionChangedEventArgs e)
        {
            selectedEvent = e.CurrentSelection.OfType<FireDB.Models.BrandschutzerziehungVeranstaltungReadDto>().FirstOrDefault();
            // Only an event with a parseable date moves the window. Otherwise the pickers keep
            // their values and only the vehicle selection is reset.
            if (selectedEvent != null && View_Brandschutzerziehung.TryParseDate(selectedEvent.datum, out var eventDate))
            {
                // Without this flag each of the four assignments would start its own query against
                // a half-updated window.
                suppressAvailabilityRefresh = true;
                startDate.Date = eventDate;
                endDate.Date = eventDate;
                // Missing or unparseable times fall back to 00:01–23:59 of the event day, which
                // blocks almost the whole day.
                startTime.Time = System.TimeSpan.TryParse(selectedEvent.start_time, out var start) ? start : new System.TimeSpan(0, 1, 0);
                endTime.Time = System.TimeSpan.TryParse(selectedEvent.end_time, out var end) ? end : new System.TimeSpan(23, 59, 0);
                suppressAvailabilityRefresh = false;
            }

            // A vehicle picked for the previous event is not carried over to the new one.
            selectedVehicle = null;
            vehicleList.SelectedItem = null;
            await RefreshAvailabilityAsync();
            UpdateInputState();
        }

        internal async void OnStartDateChanged(object a, Microsoft.Maui.Controls.DateChangedEventArgs _)
        {
            await RefreshAvailabilityAsync();
        }

        internal async void OnEndDateChanged(object a, Microsoft.Maui.Controls.DateChangedEventArgs _)
        {
            await RefreshAvailabilityAsync();
        }

        /// <summary>
        /// TimePicker has no dedicated changed event, so unrelated property changes are filtered
        /// out here.
        /// </summary>
        internal async void OnStartTimePropertyChanged(object a, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Microsoft.Maui.Controls.TimePicker.TimeProperty.PropertyName)
            {
                await RefreshAvailabilityAsync();
            }
        }

        internal async void OnEndTimePropertyChanged(object a, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Microsoft.Maui.Controls.TimePicker.TimeProperty.PropertyName)
            {
                await RefreshAvailabilityAsync();
            }
        }

        internal async void OnReserveClicked(object a, System.EventArgs _)
        {
            // Both checks run again here because the button state may lag behind the current
            // selection.
            if (selectedVehicle?.fahrzeug_id == null)
            {
                await owner._mainPage.DisplayAlert("Fahrzeug", "Bitte ein Fahrzeug auswählen.", "OK");
                return;
            }

            if (selectedEvent == null)
            {
                await owner._mainPage.DisplayAlert("Fahrzeug", "Bitte eine Veranstaltung auswählen.", "OK");
                return;
            }

            try
            {
                // Dates are sent as yyyy-MM-dd and times as hh:mm:ss, for example 2024-05-03 and
                // 09:30:00. The hh format gives hours 0–23 of a TimeSpan, not a 12-hour clock.
                await owner._store.CreateFahrzeugReservierungAsync(new BrandschutzerziehungFahrzeugReservierungCreateDto
                {
                    fahrzeug_id = selectedVehicle.fahrzeug_id,
                    veranstaltung_id = selectedEvent.veranstaltung_id,
                    start_date = startDate.Date!.Value.ToString("yyyy-MM-dd"),
                    start_time = startTime.Time!.Value.ToString("hh\\:mm\\:ss"),
                    end_date = endDate.Date!.Value.ToString("yyyy-MM-dd"),
                    end_time = endTime.Time!.Value.ToString("hh\\:mm\\:ss")
                });
                // On success the overlay closes and events are reloaded so the new reservation
                // shows up.
                owner.CloseOverlay();
                await owner.LoadVeranstaltungenAsync();
                await owner._mainPage.DisplayAlert("Fahrzeug", "Fahrzeug wurde reserviert.", "OK");
            }
            catch (System.Exception ex)
            {
                await owner._mainPage.DisplayAlert("Fahrzeug", ex.Message, "OK");
                // A failed reservation, such as one taken by someone else meanwhile, triggers a
                // fresh conflict query so the list shows the current bookings.
                await RefreshAvailabilityAsync();
            }
        }
    }

    /// <summary>
    /// Per-row holder of a movement's undo and confirm buttons (see UnterlagenOverlayState.CreateMovementTemplate).
    /// </summary>
    private sealed class MovementRowButtons
    {
        public UnterlagenOverlayState state;
        public Microsoft.Maui.Controls.Button undo;
        public Microsoft.Maui.Controls.Button confirm;
    }

    private sealed partial class UnterlagenOverlayState
    {
        public FireDB.Models.BrandschutzerziehungUnterlageReadDto selectedItem;
        public Microsoft.Maui.Controls.Entry typ;
        public Microsoft.Maui.Controls.Entry name;
        public Microsoft.Maui.Controls.Entry hersteller;
        public Microsoft.Maui.Controls.Entry bestand;
        public Microsoft.Maui.Controls.Editor beschreibung;
        public Microsoft.Maui.Controls.Button deleteItem;
        public Microsoft.Maui.Controls.Button assign;
        public Microsoft.Maui.Controls.Button consume;
        public Microsoft.Maui.Controls.Button refill;
        public FireDB.Models.BrandschutzerziehungVeranstaltungReadDto selectedEvent;
        public Microsoft.Maui.Controls.Entry search;
        public System.Collections.Generic.List<FireDB.Models.BrandschutzerziehungUnterlageReadDto> allItems;
        public ObservableCollection<FireDB.Models.BrandschutzerziehungUnterlageReadDto> filteredItems;
        public View_Brandschutzerziehung view;
        public System.Collections.Generic.List<FireDB.Models.BrandschutzerziehungVeranstaltungReadDto> allEvents;
        public ObservableCollection<FireDB.Models.BrandschutzerziehungVeranstaltungReadDto> orderedEvents;
        public Microsoft.Maui.Controls.CollectionView itemList;
        public Microsoft.Maui.Controls.Entry zuordnungAnzahl;
        public Microsoft.Maui.Controls.Entry bestandsAnzahl;
        public System.Func<object> movementTemplate;

        // The view's members and this state's loaders under the names the handlers in
        // .UnterlagenHandlers and .UnterlagenBewegung use.
        private MainPage _mainPage => view._mainPage;
        private FireDB.Services.BrandschutzerziehungStore _store => view._store;
        private System.Threading.Tasks.Task LoadVeranstaltungenAsync() => view.LoadVeranstaltungenAsync();
        private System.Threading.Tasks.Task LoadDataAsync() => LoadItemsAsync();
        private System.Threading.Tasks.Task LoadUnterlagenBestandAsync() => LoadItemsAsync();
        private System.Threading.Tasks.Task LoadMovementHistoryAsync() => LoadEventsAsync();
        private System.Threading.Tasks.Task LoadUnterlagenBewegungenAsync() => LoadEventsAsync();
        private void ClearForm() => ClearDetails();

        /// <summary>
        /// The stock field shows "0" rather than an empty text. All actions are disabled because
        /// they need a selected item.
        /// </summary>
        internal void ClearDetails()
        {
            selectedItem = null;
            typ.Text = "";
            name.Text = "";
            hersteller.Text = "";
            bestand.Text = "0";
            beschreibung.Text = "";
            deleteItem.IsEnabled = false;
            assign.IsEnabled = false;
            consume.IsEnabled = false;
            refill.IsEnabled = false;
        }

        internal void ShowDetails(FireDB.Models.BrandschutzerziehungUnterlageReadDto item)
        {
            typ.Text = item.typ;
            name.Text = item.name;
            hersteller.Text = item.hersteller;
            bestand.Text = item.anzahl.ToString();
            beschreibung.Text = item.beschreibung;
            deleteItem.IsEnabled = true;
            // Assigning needs both a material and an event. The other actions only need the
            // material.
            assign.IsEnabled = selectedEvent != null;
            consume.IsEnabled = true;
            refill.IsEnabled = true;
        }

        internal void ApplyFilter()
        {
            // Surrounding whitespace is ignored, and a blank term matches everything.
            var term = (search.Text ?? string.Empty).Trim();
            // typ and name are dereferenced without null checks, while hersteller and beschreibung
            // count as no match when null.
            var items = allItems
                .Where(item =>
                    string.IsNullOrWhiteSpace(term) ||
                    item.typ.Contains(term, System.StringComparison.OrdinalIgnoreCase) ||
                    item.name.Contains(term, System.StringComparison.OrdinalIgnoreCase) ||
                    (item.hersteller?.Contains(term, System.StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (item.beschreibung?.Contains(term, System.StringComparison.OrdinalIgnoreCase) ?? false))
                .OrderBy(x => x.typ)
                .ThenBy(x => x.name)
                .ToList();

            // The same collection is cleared and refilled instead of being replaced, so bound
            // views keep their ItemsSource.
            filteredItems.Clear();
            foreach (var item in items)
            {
                filteredItems.Add(item);
            }
        }

        internal async System.Threading.Tasks.Task LoadItemsAsync()
        {
            allItems = await view._store.GetUnterlagenAsync();
            ApplyFilter();
            // Reloading drops the detail panel, because the old selected instance is no longer
            // part of allItems.
            ClearDetails();
        }

        internal async System.Threading.Tasks.Task LoadEventsAsync()
        {
            allEvents = await view._store.GetAlleVeranstaltungenAsync();
            orderedEvents.Clear();
            // datum is ordered as a string, so the order is chronological only for formats that
            // sort that way.
            foreach (var item in allEvents.OrderBy(x => x.datum).ThenBy(x => x.betreff))
            {
                orderedEvents.Add(item);
            }
        }

        internal object CreateUnterlageTemplate() => view.BuildUnterlageSelectionCard();

        internal void OnItemSelectionChanged(object a, Microsoft.Maui.Controls.SelectionChangedEventArgs e)
        {
            selectedItem = e.CurrentSelection.OfType<FireDB.Models.BrandschutzerziehungUnterlageReadDto>().FirstOrDefault();
            if (selectedItem != null)
            {
                ShowDetails(selectedItem);
            }
            else
            {
                ClearDetails();
            }
        }

        internal object CreateEventMovementsTemplate()
        {
            Microsoft.Maui.Controls.Label label = new Microsoft.Maui.Controls.Label()
            {
                FontSize = 11,
                TextColor = MutedText,
                LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation
            };
            label.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, "AnzeigeDatum");
            var label2 = new Microsoft.Maui.Controls.Label
            {
                FontSize = 14,
                FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
                TextColor = PrimaryText,
                LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation
            };
            label2.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, "betreff");
            var childrenItems = new Microsoft.Maui.Controls.VerticalStackLayout
            {
                Spacing = 4,
                Margin = new Microsoft.Maui.Thickness(0, 6, 0, 0)
            };
            // The movement template factory is created once and reused for every event card.
            Microsoft.Maui.Controls.BindableLayout.SetItemTemplate(childrenItems, new Microsoft.Maui.Controls.DataTemplate(movementTemplate ??= new System.Func<object>(CreateMovementTemplate)));
            childrenItems.SetBinding(Microsoft.Maui.Controls.BindableLayout.ItemsSourceProperty, "unterlagen");
            return view.SelectableCard(new Microsoft.Maui.Controls.VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    label,
                    label2,
                    childrenItems
                }
            });
        }

        /// <summary>
        /// Each row gets its own handler object holding its undo and confirm buttons, so a click
        /// can be tied back to that row's bound item.
        /// </summary>
        internal object CreateMovementTemplate()
        {
            var handlers = new MovementRowButtons();
            handlers.state = this;
            Microsoft.Maui.Controls.Label label = new Microsoft.Maui.Controls.Label()
            {
                FontSize = 11,
                TextColor = Color.FromArgb("#374151"),
                LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation,
                VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center
            };
            label.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, "AnzeigeText");
            handlers.undo = new Microsoft.Maui.Controls.Button()
            {
                Text = "X",
                WidthRequest = 30,
                HeightRequest = 28,
                Padding = 0,
                FontSize = 12,
                FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
                TextColor = Colors.White,
                BackgroundColor = Color.FromArgb("#B91C1C")
            };
#if SECOND_COPY
            handlers.undo.Clicked += handlers.OnUndoClicked;
#endif
            handlers.confirm = new Microsoft.Maui.Controls.Button()
            {
                Text = "✓",
                WidthRequest = 30,
                HeightRequest = 28,
                Padding = 0,
                FontSize = 13,
                FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
                TextColor = Colors.White,
                BackgroundColor = Color.FromArgb("#15803D")
            };
#if SECOND_COPY
            handlers.confirm.Clicked += handlers.OnConfirmClicked;
#else
            WireUnterlageBewegungButtons(handlers.undo, handlers.confirm);
#endif
            var grid = new Microsoft.Maui.Controls.Grid
            {
                ColumnDefinitions =
                {
                    new Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = Microsoft.Maui.GridLength.Star
                    },
                    new Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = Microsoft.Maui.GridLength.Auto
                    },
                    new Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = Microsoft.Maui.GridLength.Auto
                    }
                },
                ColumnSpacing = 5
            };
            grid.Children.Add(label);
            grid.Children.Add(handlers.undo);
            grid.Children.Add(handlers.confirm);
            // Columns 1 and 2 are sized to fit the buttons. The label stays in column 0 and takes
            // the remaining width, truncating at the tail.
            Microsoft.Maui.Controls.Grid.SetColumn(handlers.undo, 1);
            Microsoft.Maui.Controls.Grid.SetColumn(handlers.confirm, 2);
            return grid;
        }
    }
}
