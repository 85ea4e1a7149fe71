/*
 * Reserves the selected vehicle for the selected event by sending one of three create requests to
 * the store, chosen by planning kind. Each request carries the vehicle id, the event id in the
 * field matching the kind, and the start and end values as strings. A date or time picker with no
 * value sends null. On success the overlay closes, the view reloads and an alert confirms; on
 * failure the exception message is shown and the overlay closes without a reload.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using FireDB.Models;
using FireDB.Services;
using Microsoft.Maui.Networking;

namespace FireDB.Views;

public partial class View_JFDienst : ContentView
{
    /// <summary>
    /// The planning kind decides which store call runs and which id field receives the event id.
    /// </summary>
    private enum JfPlanungsart { Veranstaltung, Dienst, Lehrgang }

    private sealed partial class VehicleReservationState
    {
    internal async void ConfirmReservation_Clicked(object sender, EventArgs e)
    {
        // Exits silently, with no alert, when no vehicle is chosen or the chosen one is not
        // available.
        if (selectedVehicle == null || !selectedVehicle.IsAvailable)
            return;

		if (selectedEvent == null)
			return;

        try
        {
            // Only Dienst and Lehrgang are checked explicitly; every other value, Veranstaltung
            // included, falls through to the event reservation in the else branch.
            if (planungsart == JfPlanungsart.Dienst)
            {
                // Times use hours, minutes and seconds, so a picker time of 14:05 is sent as
                // "14:05:00".
                await view._store.CreateDienstFahrzeugReservierungAsync(new JfDienstDienstFahrzeugReservierungCreateDto
                {
                    fahrzeug_id = selectedVehicle.fahrzeug_id,
                    dienst_id = selectedEvent.id,
                    start_date = startDate.Date?.ToString("yyyy-MM-dd"),
                    start_time = startTime.Time?.ToString(@"hh\:mm\:ss"),
                    end_date = endDate.Date?.ToString("yyyy-MM-dd"),
                    end_time = endTime.Time?.ToString(@"hh\:mm\:ss"),
                });
            }
            else if (planungsart == JfPlanungsart.Lehrgang)
            {
                await view._store.CreateLehrgangFahrzeugReservierungAsync(new JfDienstLehrgangFahrzeugReservierungCreateDto
                {
                    fahrzeug_id = selectedVehicle.fahrzeug_id,
                    lehrgang_id = selectedEvent.id,
                    start_date = startDate.Date?.ToString("yyyy-MM-dd"),
                    start_time = startTime.Time?.ToString(@"hh\:mm\:ss"),
                    end_date = endDate.Date?.ToString("yyyy-MM-dd"),
                    end_time = endTime.Time?.ToString(@"hh\:mm\:ss"),
                });
            }
            else
            {
                await view._store.CreateFahrzeugReservierungAsync(new JfDienstFahrzeugReservierungCreateDto
                {
                    fahrzeug_id = selectedVehicle.fahrzeug_id,
                    veranstaltung_id = selectedEvent.id,
                    start_date = startDate.Date?.ToString("yyyy-MM-dd"),
                    start_time = startTime.Time?.ToString(@"hh\:mm\:ss"),
                    end_date = endDate.Date?.ToString("yyyy-MM-dd"),
                    end_time = endTime.Time?.ToString(@"hh\:mm\:ss"),
                });
            }

			view.CloseOverlay();
			// The reload is awaited before the confirmation, so the alert appears over refreshed
			// data.
			await view.LoadAsync();
			// kurze Rückmeldung
			await view._mainPage.DisplayAlert("Fahrzeug", "Fahrzeug wurde reserviert.", "OK");
        }
        catch (Exception ex)
        {
            await view._mainPage.DisplayAlert("Fahrzeug", ex.Message, "OK");
            // After a failure nothing is reloaded, and the overlay closes only once the alert is
            // dismissed.
            view.CloseOverlay();
        }
}
}
}
