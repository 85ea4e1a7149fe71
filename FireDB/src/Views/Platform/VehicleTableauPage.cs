/*
 * Each time the page appears, it loads all vehicles, all tableau states and all FireBuddy devices,
 * and builds one row for each device that has a vehicle id. Each row joins the vehicle and the
 * state on that id, and fetches the incident only when the state names one. The rows are sorted by
 * VehicleIdentifierSort and shown in a CollectionView whose items bind nine labels to row
 * properties by name. The status label shows the row count, or the error message when any step of
 * the load throws.
 */
using FireDB.Client.Api;
using FireDB.Models;
using FireDB.Services;
using Microsoft.Maui.Controls;

namespace FireDB.Views.Platform;

/// <summary>
/// The vehicle tableau window's page: one row per FireBuddy device assigned to a vehicle, with the
/// vehicle's last reported state (VehicleTableauRow) and its incident, newest state on each open.
/// </summary>
public sealed class VehicleTableauPage : ContentPage
{
    private readonly FireBuddyDeviceStore _devices;
    private readonly FahrzeugeHttpStore _vehicles;
    private readonly EinsatzHttpStore _incidents;
    private readonly VehicleTableauApiClient _tableau;
    private readonly CollectionView _list = new() { AutomationId = "VehicleTableauList" };
    private readonly Label _status = new() { AutomationId = "VehicleTableauStatus" };

    public VehicleTableauPage(FireBuddyDeviceStore devices, FahrzeugeHttpStore vehicles, EinsatzHttpStore incidents, VehicleTableauApiClient tableau)
    {
        _devices = devices;
        _vehicles = vehicles;
        _incidents = incidents;
        _tableau = tableau;
        Title = "Fahrzeugtableau";
        // Each item is a vertical stack of labels built in the order of the array below, each
        // bound to the row property of that name; a row property missing from the array is not
        // shown.
        _list.ItemTemplate = new DataTemplate(() =>
        {
            var layout = new VerticalStackLayout { Padding = 8 };
            foreach (var path in new[]
                     {
                         nameof(VehicleTableauRow.MarkerText), nameof(VehicleTableauRow.VehicleDisplayName),
                         nameof(VehicleTableauRow.StatusLine), nameof(VehicleTableauRow.FuehrerLine),
                         nameof(VehicleTableauRow.StrengthLine), nameof(VehicleTableauRow.PaLine),
                         nameof(VehicleTableauRow.IncidentTitleLine), nameof(VehicleTableauRow.IncidentAddressLine),
                         nameof(VehicleTableauRow.LastUpdateLine)
                     })
            {
                var label = new Label();
                label.SetBinding(Label.TextProperty, path);
                layout.Add(label);
            }
            return layout;
        });
        Content = new VerticalStackLayout { Padding = 16, Children = { _status, _list } };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The whole load sits in the try because an exception leaving an async void method reaches
        // no caller. Any failure, even one incident lookup, only replaces the status text, since
        // ItemsSource is set at the very end and the list keeps what it showed before.
        try
        {
            var vehicles = (await _vehicles.GetAllAsync()).ToList();
            var tableau = await _tableau.GetAllAsync();
            var rows = new List<VehicleTableauRow>();
            // Devices with a blank fahrzeug_id are skipped. Vehicle and state are matched with
            // FirstOrDefault, so a duplicate id takes the first match, and a missing one passes
            // null to VehicleTableauRow.From.
            foreach (var device in (await _devices.GetDevicesAsync()).Where(d => !string.IsNullOrWhiteSpace(d.fahrzeug_id)))
            {
                var vehicle = vehicles.FirstOrDefault(v => v.fahrzeug_id == device.fahrzeug_id);
                var state = tableau.FirstOrDefault(t => t.VehicleId == device.fahrzeug_id);
                // Incidents are fetched one at a time inside the loop, so five devices whose
                // states name an incident make five sequential requests.
                var incident = string.IsNullOrWhiteSpace(state?.IncidentId) ? null : await _incidents.GetByIdAsync(state.IncidentId);
                rows.Add(VehicleTableauRow.From(vehicle, device, state, incident));
            }
            _list.ItemsSource = rows.OrderBy(r => r.VehicleIdentifierSort).ToList();
            _status.Text = rows.Count == 0 ? "Keine Fahrzeuge mit FireBuddy-Gerät." : $"{rows.Count} Fahrzeuge";
        }
        catch (Exception ex)
        {
            _status.Text = "Fahrzeugtableau konnte nicht geladen werden: " + ex.Message;
        }
    }
}
