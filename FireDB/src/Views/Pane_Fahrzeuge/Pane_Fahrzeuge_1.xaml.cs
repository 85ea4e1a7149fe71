/*
 * Drives the first page of a vehicle form. When a FahrzeugFormVM becomes the binding context, it
 * binds the form controls two-way to it. It also lets the user load an existing vehicle through a
 * search popup and manages the link between the current vehicle and a FireBuddy device. Every
 * FireBuddy action goes through one lazily resolved FireBuddyDeviceStore and ends by refreshing
 * the waiting-device list and the status labels. Dialogs appear on whatever page GetHostingPage
 * finds, and moving to the next pane is left to NextRequested subscribers.
 */
using CommunityToolkit.Maui.Extensions;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.ViewModels;
using FireDB.Services;
using FireDB.Views.Popups;
using System.Collections.ObjectModel;

namespace FireDB.Views.Pane_Fahrzeuge;

public partial class Pane_Fahrzeuge_1 : ContentView
{
    /// <summary>
    /// Backing list for the pending-device picker. The same instance is cleared and refilled on
    /// every refresh, so the picker sees changes without getting a new source.
    /// </summary>
    private readonly ObservableCollection<FireBuddyPendingDeviceDto> _fireBuddyDevices = new();
    /// <summary>
    /// Null until the first GetFireBuddyStore call, which fills it.
    /// </summary>
    private FireBuddyDeviceStore? _fireBuddyStore;

    public event EventHandler? NextRequested;

    public Pane_Fahrzeuge_1()
    {
        InitializeComponent();
        // Bindings are set in code only when the new context is a FahrzeugFormVM. Any other
        // context returns early and leaves earlier bindings as they were.
        BindingContextChanged += (_, __) =>
        {
            if (BindingContext is not FahrzeugFormVM)
                return;

            Fahrzeug_Typ_field.SetBinding(Entry.TextProperty, nameof(FahrzeugFormVM.Fahrzeug_typ), BindingMode.TwoWay);
            Fahrzeug_Kennzeichen_field.SetBinding(Entry.TextProperty, nameof(FahrzeugFormVM.Fahrzeug_kennzeichen), BindingMode.TwoWay);
            Fahrzeug_Kennung_field.SetBinding(Entry.TextProperty, nameof(FahrzeugFormVM.Fahrzeug_kennung), BindingMode.TwoWay);
            Fahrzeug_Klarname_field.SetBinding(Entry.TextProperty, nameof(FahrzeugFormVM.Fahrzeug_klarname), BindingMode.TwoWay);
            Fahrzeug_HU_Ablauf_field.SetBinding(DatePicker.DateProperty, nameof(FahrzeugFormVM.Fahrzeug_hu_ablauf), BindingMode.TwoWay);
            Fahrzeug_ID_field.SetBinding(Entry.TextProperty, nameof(FahrzeugFormVM.FahrzeugId), BindingMode.TwoWay);

            Fahrzeug_Aktiv_switch.SetBinding(Switch.IsToggledProperty, nameof(FahrzeugFormVM.Fahrzeug_aktiv), BindingMode.TwoWay);
            Fahrtenbuch_Aktiv_switch.SetBinding(Switch.IsToggledProperty, nameof(FahrzeugFormVM.FahrtenbuchAktiv), BindingMode.TwoWay);

            Fahrzeug_Ortswehr_field.SetBinding(Picker.ItemsSourceProperty, nameof(FahrzeugFormVM.Ortswehren), BindingMode.OneWay);
            Fahrzeug_Ortswehr_field.SetBinding(Picker.SelectedItemProperty, nameof(FahrzeugFormVM.SelectedOrtswehr), BindingMode.TwoWay);

            Fahrzeug_Standort_field.SetBinding(Entry.TextProperty, nameof(FahrzeugFormVM.Fahrzeug_standort), BindingMode.TwoWay);
            BtnFahrzeug_FelderLeeren.SetBinding(Button.CommandProperty, nameof(FahrzeugFormVM.FelderLeerenCommand), BindingMode.Default);
        };

        // The Ortswehr data is ensured before the FireBuddy refresh. The refresh runs even without
        // a VM and then sets both labels to "Kein Fahrzeug ausgewaehlt".
        Loaded += async (_, __) =>
        {
            if (BindingContext is FahrzeugFormVM vm)
                await vm.EnsureOrtswehrLoadedAsync();

            await RefreshFireBuddyDevicesAsync();
        };
    }

    /// <summary>
    /// Tries three sources in order: the window's page, then the nearest Page ancestor in the
    /// visual tree, then the first application window that has a page. Returns null only if all
    /// three fail.
    /// </summary>
    private Page? GetHostingPage()
    {
        // Page per DI existiert am Pane typischerweise noch nicht → ueber Window/Visual-Tree gehen
        var page = Window?.Page;
        if (page is not null)
            return page;

        Element? current = this;
        while (current is not null && current is not Page)
            current = current.Parent;

        if (current is Page parentPage)
            return parentPage;

        return Application.Current?.Windows.FirstOrDefault(w => w?.Page is not null)?.Page;
    }

    private void BtnFahrzeug_NextPage2_Clicked(object sender, EventArgs e)
        => NextRequested?.Invoke(this, EventArgs.Empty);

    private async void BtnFahrzeugSuchePopup_Clicked(object sender, EventArgs e)
    {
        var page = GetHostingPage();
        if (page is null)
            return;

        try
        {
            // Loads the full vehicle list before opening the popup. A failure here or inside the
            // popup ends in the catch block, which shows the exception message.
            var all = await ServiceHelper.GetRequiredService<IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto>>().GetAllAsync();

            var popup = new FahrzeugSuchePopup(all);
            var result = await page.ShowPopupAsync<FahrzeugReadDto?>(popup);

            // A result is applied only when the popup closed through a choice rather than a tap
            // outside, a non-null vehicle came back and the context is a FahrzeugFormVM. After
            // LoadFrom, the Ortswehr data is ensured again for the newly loaded vehicle.
            if (result is { WasDismissedByTappingOutsideOfPopup: false, Result: { } chosen }
                && BindingContext is FahrzeugFormVM vm)
            {
                vm.LoadFrom(chosen);
                await vm.EnsureOrtswehrLoadedAsync();
            }
        }
        catch (Exception ex)
        {
            await page.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private void BtnFahrzeug_FelderLeeren_Clicked(object sender, EventArgs e)
    {
    }

    private async void BtnFireBuddyAktualisieren_Clicked(object sender, EventArgs e)
        => await RefreshFireBuddyDevicesAsync();

    private async void BtnFireBuddyLoesen_Clicked(object sender, EventArgs e)
    {
        var vm = BindingContext as FahrzeugFormVM;
        // Assignments are keyed by FahrzeugId, so an empty or whitespace id counts as no vehicle
        // selected.
        if (vm is null || string.IsNullOrWhiteSpace(vm.FahrzeugId))
        {
            await ShowAlertAsync("FireBuddy", "Bitte zuerst ein Fahrzeug auswaehlen oder speichern.");
            return;
        }

        var page = GetHostingPage();
        if (page is not null)
        {
            var confirmed = await page.DisplayAlert(
                "FireBuddy-Verbindung loesen",
                "Die FireBuddy-Zuordnung fuer dieses Fahrzeug wird geloest. Das Device erscheint danach wieder als wartend und kann neu zugeordnet werden.",
                "Loesen",
                "Abbrechen");

            if (!confirmed)
                return;
        }

        try
        {
            // RefreshFireBuddyDevicesAsync catches its own errors. The generic error alert below
            // therefore covers failures of ClearVehicleAssignmentAsync and of the success alert.
            await GetFireBuddyStore().ClearVehicleAssignmentAsync(vm.FahrzeugId);
            await RefreshFireBuddyDevicesAsync();
            await ShowAlertAsync("FireBuddy", "FireBuddy-Verbindung wurde geloest.");
        }
        catch (Exception)
        {
            await ShowAlertAsync("FireBuddy Fehler", "FireBuddy-Verbindung konnte nicht geloest werden.");
        }
    }

    private async void BtnFireBuddyRegistrieren_Clicked(object sender, EventArgs e)
    {
        var vm = BindingContext as FahrzeugFormVM;
        if (vm is null || string.IsNullOrWhiteSpace(vm.FahrzeugId))
        {
            await ShowAlertAsync("FireBuddy", "Bitte zuerst ein Fahrzeug auswaehlen oder speichern.");
            return;
        }

        // The picker holds only devices that IsWaitingFireBuddyDevice accepted during the last
        // refresh.
        if (FireBuddy_PendingDevices_Picker.SelectedItem is not FireBuddyPendingDeviceDto selected)
        {
            await ShowAlertAsync("FireBuddy", "Bitte ein wartendes FireBuddy-Device auswaehlen.");
            return;
        }

        try
        {
            var store = GetFireBuddyStore();
            var devices = await store.GetDevicesAsync();
            // Looks for the device currently assigned to this vehicle: same fahrzeug_id and status
            // "assigned", both compared case-insensitively. Example: with device A assigned,
            // selecting B asks for confirmation to replace; selecting A again skips the prompt and
            // assigns A anyway.
            var currentAssigned = devices.FirstOrDefault(d =>
                string.Equals(d.fahrzeug_id, vm.FahrzeugId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(d.status, "assigned", StringComparison.OrdinalIgnoreCase));

            if (currentAssigned is not null &&
                !string.Equals(currentAssigned.device_id, selected.device_id, StringComparison.OrdinalIgnoreCase))
            {
                var page = GetHostingPage();
                if (page is not null)
                {
                    var confirmed = await page.DisplayAlert(
                        "FireBuddy ersetzen",
                        $"Fahrzeug ist bereits mit {currentAssigned.device_id} verbunden. Wirklich ueberschreiben?",
                        "Ersetzen",
                        "Abbrechen");

                    if (!confirmed)
                        return;
                }
            }

            await store.AssignVehicleAsync(selected.device_id, vm.FahrzeugId);
            await RefreshFireBuddyDevicesAsync();
            await ShowAlertAsync("FireBuddy", "FireBuddy-Device wurde dem Fahrzeug zugeordnet.");
        }
        catch (Exception)
        {
            await ShowAlertAsync("FireBuddy Fehler", "FireBuddy-Device konnte nicht zugeordnet werden.");
        }
    }

    private async Task RefreshFireBuddyDevicesAsync()
    {
        try
        {
            // Verhindert den WinUI-Fehler: ItemsSource can only be bound to Array or IList
            FireBuddy_PendingDevices_Picker.ItemsSource = _fireBuddyDevices;

            // Cleared before the await, so the picker is empty while loading and stays empty if
            // loading fails.
            _fireBuddyDevices.Clear();

            var devices = await GetFireBuddyStore().GetDevicesAsync();

            foreach (var device in devices.Where(IsWaitingFireBuddyDevice))
                _fireBuddyDevices.Add(device);

            // Called after the list is filled, because the status text uses
            // _fireBuddyDevices.Count.
            UpdateCurrentFireBuddyLabel(devices);
        }
        catch (Exception)
        {
            FireBuddy_CurrentDevice_Label.Text = "FireBuddy-Status nicht geladen";
            FireBuddy_Status_Label.Text = "Server nicht erreichbar oder API-Fehler";
        }
    }

    private void UpdateCurrentFireBuddyLabel(IReadOnlyList<FireBuddyPendingDeviceDto> devices)
    {
        // With no VM or no vehicle id, both labels show the same no-vehicle text and the device
        // list is ignored.
        if (BindingContext is not FahrzeugFormVM vm || string.IsNullOrWhiteSpace(vm.FahrzeugId))
        {
            FireBuddy_CurrentDevice_Label.Text = "Kein Fahrzeug ausgewaehlt";
            FireBuddy_Status_Label.Text = "Kein Fahrzeug ausgewaehlt";
            return;
        }

        var current = devices.FirstOrDefault(d =>
            string.Equals(d.fahrzeug_id, vm.FahrzeugId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(d.status, "assigned", StringComparison.OrdinalIgnoreCase));

        FireBuddy_CurrentDevice_Label.Text = current is null
            ? "Kein FireBuddy registriert"
            : current.device_id;

        // The waiting count covers all waiting devices returned by the store, not just those tied
        // to this vehicle.
        FireBuddy_Status_Label.Text = current is null
            ? $"Nicht bestaetigt - wartend: {_fireBuddyDevices.Count}"
            : $"Bestaetigt - letzter Kontakt: {FormatLastSeen(current.last_seen_at_utc)}";
    }

    /// <summary>
    /// A device counts as waiting if its status is "pending" or it has no vehicle id. So an
    /// unlinked device with any status appears, and so does a pending device that still carries a
    /// vehicle id.
    /// </summary>
    private static bool IsWaitingFireBuddyDevice(FireBuddyPendingDeviceDto device)
        => string.Equals(device.status, "pending", StringComparison.OrdinalIgnoreCase)
           || string.IsNullOrWhiteSpace(device.fahrzeug_id);

    /// <summary>
    /// Converts to local time and formats as day.month.year with 24-hour hours and minutes. A null
    /// value gives "kein Kontakt".
    /// </summary>
    private static string FormatLastSeen(DateTimeOffset? lastSeen)
        => lastSeen?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "kein Kontakt";

    /// <summary>
    /// Resolved from the service helper on the first call and reused after that.
    /// </summary>
    private FireBuddyDeviceStore GetFireBuddyStore()
        => _fireBuddyStore ??= ServiceHelper.GetRequiredService<FireBuddyDeviceStore>();

    private async Task ShowAlertAsync(string title, string message)
    {
        // If no hosting page is found, the message is not shown and the method returns normally.
        var page = GetHostingPage();
        if (page is not null)
            await page.DisplayAlert(title, message, "OK");
    }
}
