/*
 * Collects one vehicle logbook trip in a popup and returns it as a FahrtenbuchCreateDto on save,
 * or null on cancel. The constructor prefills date, times, odometer readings and driver from the
 * session user, then fills the destination from the selected purpose. Editing either odometer
 * field recomputes the distance, and changing the purpose fills the destination again. Saving
 * checks the inputs in order, showing the first problem as an alert on the host page, and
 * otherwise closes the popup with the finished DTO.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;
using FireDB.Models;

namespace FireDB.Views.Popups;

public partial class Popup_FahrtenbuchMaschinist : Popup<FahrtenbuchCreateDto>
{
    private readonly string _fahrzeugId;
    private readonly string _defaultEinsatzId;
    private readonly string _defaultEinsatzSnapshot;
    private readonly SessionUser? _user;
    /// <summary>
    /// While true, purpose-change events are ignored, so the destination is filled once at the end
    /// of the constructor.
    /// </summary>
    private bool _isInitializing;

    public Popup_FahrtenbuchMaschinist(
        string fahrzeugId,
        int defaultKmBeginn,
        string defaultFahrtziel,
        string defaultEinsatzId,
        string defaultEinsatzSnapshot)
    {
        InitializeComponent();

        _fahrzeugId = fahrzeugId;
        _defaultEinsatzId = defaultEinsatzId;
        _defaultEinsatzSnapshot = defaultEinsatzSnapshot;
        _user = SessionState.CurrentUser;

        _isInitializing = true;

        DpDatum.Date = DateTime.Today;
        TpStartzeit.Time = DateTime.Now.TimeOfDay;
        TpEndzeit.Time = DateTime.Now.TimeOfDay;

        EntKmBeginn.Text = defaultKmBeginn.ToString();
        EntKmEnde.Text = defaultKmBeginn.ToString();
        EntKmDiff.Text = "0";

        EntFahrer.Text = _user != null ? _user.DisplayName : "";

        // The handler for this index change returns early because _isInitializing is still true.
        PkZweck.SelectedIndex = 0;

        _isInitializing = false;

        ApplyFahrtzielPrefill();
    }

    private void AnyKm_TextChanged(object sender, TextChangedEventArgs e)
    {
        // A failed parse leaves the value at 0, so start "abc" with end "120" shows 120.
        int.TryParse(EntKmBeginn.Text, out int kmStart);
        int.TryParse(EntKmEnde.Text, out int kmEnde);

        // Negative distances are clamped, so start 150 with end 120 shows 0.
        EntKmDiff.Text = Math.Max(0, kmEnde - kmStart).ToString();
    }

    private void PkZweck_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        ApplyFahrtzielPrefill();
    }

    private void ApplyFahrtzielPrefill()
    {
        // With no selected item the purpose is empty, which falls to the default case and clears
        // the destination.
        string selectedZweck = PkZweck.SelectedItem?.ToString() ?? "";

        // Only "Einsatzfahrt" and "Gewöhnungsfahrt" produce a non-empty destination; every other
        // purpose clears whatever was typed.
        EntFahrtziel.Text = selectedZweck switch
        {
            "Einsatzfahrt" => _defaultEinsatzSnapshot ?? "",
            "Gewöhnungsfahrt" => "Musterstadt",
            "Ausbildungsdienst" => "",
            "Jugendfeuerwehr" => "",
            "Werkstattfahrt" => "",
            _ => ""
        };
    }

    private void BtnAbbrechen_Clicked(object sender, EventArgs e)
    {
        Dispatcher.Dispatch(async () => await CloseAsync(null));
    }

    private async void BtnSpeichern_Clicked(object sender, EventArgs e)
    {
        if (_user == null)
        {
            await ShowError("Es ist kein angemeldeter Benutzer vorhanden.");
            return;
        }

        if (!int.TryParse(EntKmBeginn.Text, out int kmBeginn))
        {
            await ShowError("Kilometerstand Fahrtbeginn ist ungültig.");
            return;
        }

        if (!int.TryParse(EntKmEnde.Text, out int kmEnde))
        {
            await ShowError("Kilometerstand Fahrtende ist ungültig.");
            return;
        }

        // Equal readings pass, so a zero-distance trip can be saved.
        if (kmEnde < kmBeginn)
        {
            await ShowError("Kilometerstand Fahrtende darf nicht kleiner als Fahrtbeginn sein.");
            return;
        }

        if (PkZweck.SelectedItem is not string zweck || string.IsNullOrWhiteSpace(zweck))
        {
            await ShowError("Bitte einen Fahrtzweck auswählen.");
            return;
        }

        string fahrerName = _user.DisplayName;

        if (string.IsNullOrWhiteSpace(fahrerName))
        {
            await ShowError("Der angemeldete Benutzer konnte nicht als Fahrer ermittelt werden.");
            return;
        }

        TimeSpan startTime = TpStartzeit.Time.Value;
        TimeSpan endTime = TpEndzeit.Time.Value;

        var dto = new FahrtenbuchCreateDto
        {
            fahrzeug_id = _fahrzeugId,
            datum_uhrzeit = DpDatum.Date.Value.Date + startTime,
            uhrzeit_start = $"{startTime.Hours:D2}:{startTime.Minutes:D2}",
            uhrzeit_ende = $"{endTime.Hours:D2}:{endTime.Minutes:D2}",
            kilometer_beginn = kmBeginn,
            kilometer_ende = kmEnde,
            zweck = zweck,
            fahrtziel = (EntFahrtziel.Text ?? "").Trim(),
            fahrer_name_snapshot = fahrerName,
            fahrer_mitglied_id = _user.MitgliedId,
            einsatz_id = zweck == "Einsatzfahrt" ? _defaultEinsatzId : null,
            einsatz_snapshot = zweck == "Einsatzfahrt" ? _defaultEinsatzSnapshot : null,
            created_by = fahrerName
        };

        this.Dispatcher.Dispatch(async () => await CloseAsync(dto));
    }

    private async Task ShowError(string text)
    {
        Page? hostPage = UiHost.GetHostPage(this);

        // Without a host page no alert appears, but the save is still aborted.
        if (hostPage != null)
        {
            await hostPage.DisplayAlert("Fehler", text, "OK");
        }
    }
}
