/*
 * Holds the state and event handlers behind two planning overlays of View_JFDienst: booking
 * material for a selected planning entry, and reserving a vehicle for it. MaterialBookingState
 * checks the requested count against the item's stock, picks one of three create DTOs by planning
 * kind, sends it through the view's store, then closes the overlay and reports the result.
 * VehicleReservationState reacts to event selection, date and time changes, search text and
 * vehicle selection. Event and date/time changes lead to RefreshAvailabilityAsync, which fetches
 * conflicts for the chosen window, rebuilds the vehicle items, re-filters the list and
 * re-evaluates the save button. A version counter drops results from refreshes that a newer one
 * has superseded.
 */
using FireDB.Models;
using FireDB.Services;
using FELIS.Module;
using Microsoft.Maui.Controls.Shapes;
using Svg.Skia;
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Maui.Views;

namespace FireDB.Views
{
    public partial class View_JFDienst : ContentView
    {
        private sealed partial class MaterialBookingState
        {
            /// <summary>
            /// The owning view; the store, the main page used for alerts, and CloseOverlay are all
            /// reached through it.
            /// </summary>
            public View_JFDienst view;
            /// <summary>
            /// Decides which store call and which id field OnSaveClicked uses for the booking.
            /// </summary>
            public View_JFDienst.JfPlanungsart planungsart;
            public MaterialVerleihGegenstandReadDto selectedItem;
            public View_JFDienst.JfPlanungTermin selectedEvent;
            /// <summary>
            /// Its text is parsed as the number of pieces to lend.
            /// </summary>
            public Microsoft.Maui.Controls.Entry anzahl;
            public Microsoft.Maui.Controls.DatePicker startDate;
            public Microsoft.Maui.Controls.TimePicker startTime;
            public Microsoft.Maui.Controls.DatePicker endDate;
            public Microsoft.Maui.Controls.TimePicker endTime;

            /// <summary>
            /// Returns silently if no item or no event is selected. Only a validated count ever
            /// reaches the store.
            /// </summary>
            internal async void OnSaveClicked(object sender, EventArgs e)
            {
                if (this.selectedItem == null || this.selectedEvent == null)
                {
                    return;
                }

                // Count must be 1..selectedItem.anzahl; for example, with anzahl 5, the inputs
                // "0", "6" and "abc" are rejected and "3" passes.
                if (!int.TryParse(this.anzahl.Text, out int count) || count <= 0 || count > this.selectedItem.anzahl)
                {
                    await this.view._mainPage.DisplayAlert("Material", $"Bitte eine Anzahl zwischen 1 und {this.selectedItem.anzahl} eingeben.", "OK");
                    return;
                }

                try
                {
                    // Dienst sends dienst_id, Lehrgang sends lehrgang_id, and any other kind sends
                    // veranstaltung_id. All three share the same date and time fields.
                    if (this.planungsart == View_JFDienst.JfPlanungsart.Dienst)
                    {
                        // Dates go out as yyyy-MM-dd and times as hh:mm:ss; a picker with no value
                        // yields a null string rather than a default.
                        await this.view._store.CreateDienstMaterialAusleiheAsync(new JfDienstDienstMaterialAusleiheCreateDto
                        {
                            gegenstand_id = this.selectedItem.gegenstand_id,
                            dienst_id = this.selectedEvent.id,
                            lend_start_date = this.startDate.Date?.ToString("yyyy-MM-dd"),
                            lend_start_time = this.startTime.Time?.ToString(@"hh\:mm\:ss"),
                            lend_end_date = this.endDate.Date?.ToString("yyyy-MM-dd"),
                            lend_end_time = this.endTime.Time?.ToString(@"hh\:mm\:ss"),
                            anzahl_lend = count
                        });
                    }
                    else if (this.planungsart == View_JFDienst.JfPlanungsart.Lehrgang)
                    {
                        await this.view._store.CreateLehrgangMaterialAusleiheAsync(new JfDienstLehrgangMaterialAusleiheCreateDto
                        {
                            gegenstand_id = this.selectedItem.gegenstand_id,
                            lehrgang_id = this.selectedEvent.id,
                            lend_start_date = this.startDate.Date?.ToString("yyyy-MM-dd"),
                            lend_start_time = this.startTime.Time?.ToString(@"hh\:mm\:ss"),
                            lend_end_date = this.endDate.Date?.ToString("yyyy-MM-dd"),
                            lend_end_time = this.endTime.Time?.ToString(@"hh\:mm\:ss"),
                            anzahl_lend = count
                        });
                    }
                    else
                    {
                        await this.view._store.CreateMaterialAusleiheAsync(new JfDienstMaterialAusleiheCreateDto
                        {
                            gegenstand_id = this.selectedItem.gegenstand_id,
                            veranstaltung_id = this.selectedEvent.id,
                            lend_start_date = this.startDate.Date?.ToString("yyyy-MM-dd"),
                            lend_start_time = this.startTime.Time?.ToString(@"hh\:mm\:ss"),
                            lend_end_date = this.endDate.Date?.ToString("yyyy-MM-dd"),
                            lend_end_time = this.endTime.Time?.ToString(@"hh\:mm\:ss"),
                            anzahl_lend = count
                        });
                    }

                    // Runs only after the store call returned without throwing, so on failure the
                    // overlay and its inputs stay open for another try.
                    this.view.CloseOverlay();
                    await this.view._mainPage.DisplayAlert("Material", "Ausleihe wurde geplant.", "OK");
                }
                catch (Exception ex)
                {
                    // Any failure, whichever store call it came from, is shown with the exception
                    // message as is.
                    await this.view._mainPage.DisplayAlert("Material", ex.Message, "OK");
                }
            }
        }

        private sealed partial class VehicleReservationState
        {
            /// <summary>
            /// Compared by MatchesSelectedTerm using ordinal string equality on the entry id.
            /// </summary>
            public string selectedTermId;

            public Microsoft.Maui.Controls.Entry search;

            /// <summary>
            /// Holds one plan item per vehicle; it is rebuilt on each successful refresh, and
            /// filteredVehicles receives the searched and sorted subset.
            /// </summary>
            public System.Collections.Generic.List<View_JFDienst.JfDienstFahrzeugPlanItem> vehicleItems;

            public System.Collections.ObjectModel.ObservableCollection<View_JFDienst.JfDienstFahrzeugPlanItem> filteredVehicles;

            public Microsoft.Maui.Controls.DatePicker endDate;

            public Microsoft.Maui.Controls.TimePicker endTime;

            public Microsoft.Maui.Controls.DatePicker startDate;

            public Microsoft.Maui.Controls.TimePicker startTime;

            public Microsoft.Maui.Controls.Button save;

            public View_JFDienst.JfPlanungTermin selectedEvent;

            public View_JFDienst.JfDienstFahrzeugPlanItem selectedVehicle;

            /// <summary>
            /// Set while SelectEventAsync writes the pickers, so their change handlers return early
            /// instead of starting one refresh per picker.
            /// </summary>
            public bool suppressAvailabilityRefresh;

            /// <summary>
            /// Bumped by each refresh that passes the guards; a response is applied only if no
            /// newer refresh started while it was awaited.
            /// </summary>
            public int availabilityVersion;

            public Microsoft.Maui.Controls.CollectionView vehicleList;

            public View_JFDienst view;
            /// <summary>
            /// The source list from which vehicleItems is rebuilt on each refresh.
            /// </summary>
            public System.Collections.Generic.List<FireDB.Models.FahrzeugReadDto> allVehicles;
            public View_JFDienst.JfPlanungsart planungsart;

            internal bool MatchesSelectedTerm(View_JFDienst.JfPlanungTermin x)
            {
                return x.id == this.selectedTermId;
            }

            internal void ApplyVehicleFilter()
            {
                // A null search text is treated as empty, and surrounding spaces are ignored.
                string term = (this.search.Text ?? string.Empty).Trim();
                // An empty term keeps every item; otherwise either the type or the kennung must
                // contain it, ignoring case. Null fields count as no match. For example, "lf"
                // matches the type "LF 10".
                List<View_JFDienst.JfDienstFahrzeugPlanItem> filtered = (from item in this.vehicleItems
                                                                         where string.IsNullOrWhiteSpace(term) || (item.fahrzeug_typ?.Contains(term, StringComparison.OrdinalIgnoreCase)).GetValueOrDefault() || (item.fahrzeug_kennung?.Contains(term, StringComparison.OrdinalIgnoreCase)).GetValueOrDefault()
                                                                         orderby item.fahrzeug_typ, item.fahrzeug_kennung
                                                                         select item).ToList<View_JFDienst.JfDienstFahrzeugPlanItem>();
                // Clears and refills the same collection instance instead of replacing it.
                this.filteredVehicles.Clear();
                foreach (var x in filtered)
                    this.filteredVehicles.Add(x);
            }
            internal void UpdateSaveEnabled()
            {
                // Compares end and start as date plus time, with a missing time counted as
                // midnight. If either date is null the lifted comparison is false. For example, a
                // start of 10:00 and an end of 09:30 on the same day gives false.
                bool flag = this.endDate.Date?.Add(this.endTime.Time ?? TimeSpan.Zero) >= this.startDate.Date?.Add(this.startTime.Time ?? TimeSpan.Zero);
                // Saving needs a selected event, a selected vehicle that is available, and a
                // window whose end is not before its start.
                this.save.IsEnabled = ((this.selectedEvent != null) && ((this.selectedVehicle != null && this.selectedVehicle.IsAvailable))) && flag;
            }

            internal async Task RefreshAvailabilityAsync()
            {
                // Skipped while SelectEventAsync is writing the pickers; that method refreshes
                // once itself afterwards.
                if (this.suppressAvailabilityRefresh)
                {
                    return;
                }
                if (this.selectedEvent == null)
                {
                    return;
                }
                // The version is taken before any await, so a later call started meanwhile makes
                // this one stale.
                int availabilityVersion = this.availabilityVersion + 1;
                this.availabilityVersion = availabilityVersion;
                int currentVersion = availabilityVersion;
                // For a reversed window the selection is cleared and no query is sent. If a date
                // is null this comparison is false and the query proceeds.
                if (this.endDate.Date?.Add(this.endTime.Time ?? TimeSpan.Zero) < this.startDate.Date?.Add(this.startTime.Time ?? TimeSpan.Zero))
                {
                    this.selectedVehicle = null;
                    if (this.vehicleList != null)
                    {
                        this.vehicleList.SelectedItem = null;
                    }
                    this.UpdateSaveEnabled();
                    return;
                }
                try
                {
                    // Null dates fall back to today and null times to midnight.
                    List<JfDienstFahrzeugKonfliktDto> conflicts = await this.view._store.GetFahrzeugKonflikteAsync(this.startDate.Date ?? DateTime.Today, this.startTime.Time ?? TimeSpan.Zero, this.endDate.Date ?? DateTime.Today, this.endTime.Time ?? TimeSpan.Zero);
                    // A newer refresh has started while this request was pending, so this result
                    // is dropped.
                    if (currentVersion != this.availabilityVersion)
                    {
                        return;
                    }
                    // Conflicts are keyed by vehicle id, ignoring case; if a vehicle has several
                    // conflicts, only the first is kept.
                    Dictionary<string, JfDienstFahrzeugKonfliktDto> conflictsByVehicle = conflicts.GroupBy((JfDienstFahrzeugKonfliktDto x) => x.fahrzeug_id, StringComparer.OrdinalIgnoreCase).ToDictionary((IGrouping<string, JfDienstFahrzeugKonfliktDto> x) => x.Key, (IGrouping<string, JfDienstFahrzeugKonfliktDto> x) => x.First(), StringComparer.OrdinalIgnoreCase);
                    // Every vehicle gets an item, with a null conflict when none matched its id.
                    this.vehicleItems = (from vehicle in this.allVehicles
                                         select new View_JFDienst.JfDienstFahrzeugPlanItem(vehicle, conflictsByVehicle.TryGetValue(vehicle.fahrzeug_id, out var conflict) ? conflict : null)).ToList<View_JFDienst.JfDienstFahrzeugPlanItem>();
                    if (this.selectedVehicle != null)
                    {
                        // Maps the previous choice to the new item with the same id, but only if
                        // that item is still available; otherwise the selection becomes null.
                        this.selectedVehicle = this.vehicleItems.FirstOrDefault((View_JFDienst.JfDienstFahrzeugPlanItem x) => x.IsAvailable && string.Equals(x.fahrzeug_id, this.selectedVehicle.fahrzeug_id, StringComparison.OrdinalIgnoreCase));
                    }
                    this.ApplyVehicleFilter();
                    if (this.vehicleList != null)
                    {
                        // Keeps the list's visible selection in line with selectedVehicle, which
                        // may now be a new instance or null.
                        this.vehicleList.SelectedItem = this.selectedVehicle;
                    }
                    this.UpdateSaveEnabled();
                }
                catch (Exception ex)
                {
                    await this.view._mainPage.DisplayAlert("Fahrzeug", ex.Message, "OK");
                }
            }

            /// <summary>
            /// Switching events always drops the chosen vehicle, and the pickers are enabled only
            /// while an event is selected.
            /// </summary>
            internal async Task SelectEventAsync(View_JFDienst.JfPlanungTermin item)
            {
                this.selectedEvent = item;

                bool isEventSelected = this.selectedEvent != null;

                this.startDate.IsEnabled = isEventSelected;
                this.startTime.IsEnabled = isEventSelected;

                this.endDate.IsEnabled = isEventSelected;
                this.endTime.IsEnabled = isEventSelected;

                this.selectedVehicle = null;
                if (this.vehicleList != null)
                {
                    this.vehicleList.SelectedItem = null;
                }
                // If the entry's datum parses, both dates are set to it. Start and end times come
                // from the entry, falling back to 00:01 and 23:59.
                if (this.selectedEvent != null && View_JFDienst.TryParseDate(this.selectedEvent.datum, out var result))
                {
                    // Blocks the picker change handlers until all four values are written.
                    this.suppressAvailabilityRefresh = true;
                    this.startDate.Date = result;
                    this.endDate.Date = result;
                    TimeSpan time = (TimeSpan.TryParse(this.selectedEvent.start_time, out var result2) ? result2 : new TimeSpan(0, 1, 0));
                    this.startTime.Time = time;
                    this.endTime.Time = (TimeSpan.TryParse(this.selectedEvent.end_time, out var result3) ? result3 : new TimeSpan(23, 59, 0));
                    this.suppressAvailabilityRefresh = false;
                }
                // A single refresh covers the new window; with no event it returns at once, and
                // the following UpdateSaveEnabled disables save.
                await this.RefreshAvailabilityAsync();
                this.UpdateSaveEnabled();
            }

            internal void OnSearchTextChanged(object sender, TextChangedEventArgs e)
            {
                this.ApplyVehicleFilter();
            }

            internal void OnVehicleSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                // Takes the first plan item of the new selection, or null when nothing is
                // selected.
                View_JFDienst.JfDienstFahrzeugPlanItem planItem = e.CurrentSelection.OfType<View_JFDienst.JfDienstFahrzeugPlanItem>().FirstOrDefault();
                // An unavailable vehicle cannot stay selected: both the state and the list
                // selection are reset to null.
                if (planItem != null && !planItem.IsAvailable)
                {
                    this.selectedVehicle = null;
                    this.vehicleList.SelectedItem = null;
                }
                else
                {
                    this.selectedVehicle = planItem;
                }
                this.UpdateSaveEnabled();
            }

            internal async void OnEventSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                // Passes null when the selection is emptied, which clears the event and disables
                // the pickers.
                await this.SelectEventAsync(e.CurrentSelection.OfType<View_JFDienst.JfPlanungTermin>().FirstOrDefault());
            }

            /// <summary>
            /// Every date change triggers a refresh, except while the suppress flag is set.
            /// </summary>
            internal async void OnStartDateChanged(object sender, DateChangedEventArgs e)
            {
                await this.RefreshAvailabilityAsync();
            }

            internal async void OnEndDateChanged(object sender, DateChangedEventArgs e)
            {
                await this.RefreshAvailabilityAsync();
            }

            internal async void OnStartTimePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                // Other property changes on the picker are ignored; only a changed Time value
                // starts a refresh.
                if (e.PropertyName == TimePicker.TimeProperty.PropertyName)
                {
                    await this.RefreshAvailabilityAsync();
                }
            }

            internal async void OnEndTimePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                // Same filtering as for the start time, applied to the end picker.
                if (e.PropertyName == TimePicker.TimeProperty.PropertyName)
                {
                    await this.RefreshAvailabilityAsync();
                }
            }
        }
    }
}
