/*
 * Lets the user correct an existing Fahrtenbuch entry and returns the result as a
 * FahrtenbuchKorrekturDto, or null if the user cancels. The constructor fills the controls from
 * the source entry. The kilometre handler keeps the difference field in step with the begin and
 * end values. Changing the purpose picker may prefill the destination. Saving validates the
 * inputs, shows an alert through the host page on the first failure, and otherwise closes the
 * popup with a newly built DTO.
 */
using CommunityToolkit.Maui.Views;
using System;
using System.Threading.Tasks;
using FireDB.Models;

namespace FireDB.Views.Popups;

public partial class Popup_FahrtenbuchKorrektur : Popup<FahrtenbuchKorrekturDto>
{
    private readonly FahrtenbuchReadDto _source;
    private readonly string _defaultEinsatzId;
    private readonly string _defaultEinsatzSnapshot;
    /// <summary>
    /// True only while the constructor fills the controls, so that setting PkZweck.SelectedItem
    /// there does not run the prefill and overwrite the source's fahrtziel.
    /// </summary>
    private bool _isInitializing;

    public Popup_FahrtenbuchKorrektur(FahrtenbuchReadDto source, string defaultEinsatzId, string defaultEinsatzSnapshot)
    {
        InitializeComponent();
        _source = source;
        _defaultEinsatzId = defaultEinsatzId;
        _defaultEinsatzSnapshot = defaultEinsatzSnapshot;
        _isInitializing = true;

        // The local date fills the date picker, and its time of day is the fallback for both time
        // pickers when the stored time strings are blank or unparsable.
        var localStart = source.datum_uhrzeit.ToLocalTime();
        DpDatum.Date = localStart.Date;
        TpStartzeit.Time = ParseTimeOrFallback(source.uhrzeit_start, localStart.TimeOfDay);
        TpEndzeit.Time = ParseTimeOrFallback(source.uhrzeit_ende, localStart.TimeOfDay);
        EntKmBeginn.Text = source.kilometer_beginn.ToString();
        EntKmEnde.Text = source.kilometer_ende.ToString();
        EntKmDiff.Text = source.gefahrene_kilometer.ToString();
        PkZweck.SelectedItem = source.zweck;
        EntFahrtziel.Text = source.fahrtziel;
        EntFahrer.Text = source.fahrer_name_snapshot;
        // This preset text becomes storno_grund on save unless the user edits it.
        EntStornoGrund.Text = "Korrigiert";
        _isInitializing = false;
    }

    /// <summary>
    /// Parses with TimeSpan first and only tries TimeOnly if that fails; blank or unparsable input
    /// returns the fallback.
    /// </summary>
    private static TimeSpan ParseTimeOrFallback(string? value, TimeSpan fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        if (TimeSpan.TryParse(value, out var parsed))
        {
            return parsed;
        }

        if (TimeOnly.TryParse(value, out var parsedTimeOnly))
        {
            return parsedTimeOnly.ToTimeSpan();
        }

        return fallback;
    }

    private void AnyKm_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Unparsable text leaves the value at 0. The difference is clamped at 0, so begin 1200 and
        // end 1150 shows 0, while begin 1200 and end 1250 shows 50.
        int.TryParse(EntKmBeginn.Text, out var kmStart);
        int.TryParse(EntKmEnde.Text, out var kmEnd);
        EntKmDiff.Text = Math.Max(0, kmEnd - kmStart).ToString();
    }

    private void PkZweck_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        ApplyFahrtzielPrefill();
    }

    private void ApplyFahrtzielPrefill()
    {
        var selectedZweck = PkZweck.SelectedItem?.ToString() ?? "";

        // Einsatzfahrt takes the Einsatz snapshot and Gewöhnungsfahrt takes a fixed destination;
        // three purposes clear the field, and any other purpose keeps the current text.
        EntFahrtziel.Text = selectedZweck switch
        {
            "Einsatzfahrt" => _defaultEinsatzSnapshot ?? "",
            "Gewöhnungsfahrt" => "Buchholz",
            "Ausbildungsdienst" => "",
            "Jugendfeuerwehr" => "",
            "Werkstattfahrt" => "",
            _ => EntFahrtziel.Text ?? ""
        };
    }

    private void BtnAbbrechen_Clicked(object? sender, EventArgs e)
    {
        Dispatcher.Dispatch(async () =>
        {
            // Closing with null tells the caller the correction was cancelled.
            await CloseAsync(null);
        });
    }

    private async void BtnSpeichern_Clicked(object? sender, EventArgs e)
    {
        // Checks run in order, and the first failure shows an alert and returns with the popup
        // still open; equal begin and end values pass.
        if (!int.TryParse(EntKmBeginn.Text, out var kmStart))
        {
            await ShowError("Kilometerstand Fahrtbeginn ist ungültig.");
            return;
        }

        if (!int.TryParse(EntKmEnde.Text, out var kmEnd))
        {
            await ShowError("Kilometerstand Fahrtende ist ungültig.");
            return;
        }

        if (kmEnd < kmStart)
        {
            await ShowError("Kilometerstand Fahrtende darf nicht kleiner als Fahrtbeginn sein.");
            return;
        }

        if (PkZweck.SelectedItem is not string selectedZweck || string.IsNullOrWhiteSpace(selectedZweck))
        {
            await ShowError("Bitte einen Fahrtzweck auswählen.");
            return;
        }

        var driver = (EntFahrer.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(driver))
        {
            await ShowError("Bitte den Fahrer angeben.");
            return;
        }

        var tripDate = DpDatum.Date.Value.Date;
        var timeStart = TpStartzeit.Time.Value;
        var timeEnd = TpEndzeit.Time.Value;

        // Times are written as zero-padded hours and minutes with seconds dropped, so 7 h 5 min
        // becomes "07:05". Both Einsatz fields are filled only for Einsatzfahrt and are null
        // otherwise.
        var dto = new FahrtenbuchKorrekturDto
        {
            datum_uhrzeit = tripDate + timeStart,
            uhrzeit_start = $"{timeStart.Hours:D2}:{timeStart.Minutes:D2}",
            uhrzeit_ende = $"{timeEnd.Hours:D2}:{timeEnd.Minutes:D2}",
            kilometer_beginn = kmStart,
            kilometer_ende = kmEnd,
            zweck = selectedZweck,
            fahrtziel = (EntFahrtziel.Text ?? "").Trim(),
            fahrer_name_snapshot = driver,
            fahrer_mitglied_id = _source.fahrer_mitglied_id,
            einsatz_id = selectedZweck == "Einsatzfahrt" ? _defaultEinsatzId : null,
            einsatz_snapshot = selectedZweck == "Einsatzfahrt" ? _defaultEinsatzSnapshot : null,
            created_by = "MAUI-Client",
            storno_grund = (EntStornoGrund.Text ?? "").Trim(),
            storniert_by = "MAUI-Client"
        };

        Dispatcher.Dispatch(async () =>
        {
            await CloseAsync(dto);
        });
    }

    private async Task ShowError(string text)
    {
        // If no host page is found, no alert appears, but the caller still returns early.
        Page? host = UiHost.GetHostPage(this);
        if (host is not null)
        {
            await host.DisplayAlert("Fehler", text, "OK");
        }
    }
}
