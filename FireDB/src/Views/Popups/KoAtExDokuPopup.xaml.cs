/*
 * Collects an exposure record for one member at one operation and hands it to the caller as a
 * KoAtExDokuCreateDto through CloseAsync. The constructor fixes the operation and member
 * identifiers. The send handler checks those identifiers and the logged-in user, then turns the
 * checkboxes into three label lists, parses the duration, trims the free-text fields and closes
 * with the DTO. Alerts go to the page hosting the popup, dispatched to its thread when needed, and
 * leave the popup open.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Models;

namespace FireDB.Views.Popups;

public partial class KoAtExDokuPopup : Popup<KoAtExDokuCreateDto>
{
    /// <summary>
    /// These values are set once at construction and copied into the DTO unchanged; only _einsatzId
    /// is required before sending.
    /// </summary>
    private readonly string? _einsatzId;
    private readonly string? _einsatznummer;
    private readonly string? _mitgliedvorname;
    private readonly string? _mitgliednachname;

    /// <summary>
    /// Every argument is optional, so the popup can open without an operation; sending then stops
    /// at the first check with an alert.
    /// </summary>
    public KoAtExDokuPopup(
        string? einsatzId = null,
        string? einsatznummer = null,
        string? mitgliedvorname = null,
        string? mitgliednachname = null)
    {
        // This must run before sending, since the named XAML controls read in BtnSend_Clicked are
        // only bound here.
        InitializeComponent();

        _einsatzId = einsatzId;
        _einsatznummer = einsatznummer;
        _mitgliedvorname = mitgliedvorname;
        _mitgliednachname = mitgliednachname;
    }

    /// <summary>
    /// Closes without building a DTO, so no record is produced.
    /// </summary>
    private async void BtnCancel_Clicked(object? sender, EventArgs e)
    {
        await CloseAsync();
    }


    private async void BtnSend_Clicked(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_einsatzId))
        {
            await ShowAlertAsync("Einsatz fehlt", "Bitte vorher einen Einsatz auswählen.", "OK");
            return;
        }

        // The member id is read from SessionState at send time, not passed in, so a logged-out
        // session blocks sending even when names were supplied.
        if (string.IsNullOrWhiteSpace(SessionState.UserUuid))
        {
            await ShowAlertAsync("Login erforderlich", "Bitte zuerst einloggen.", "OK");
            return;
        }
        try
        {
            // If any control is unbound, the alert points to the XAML build setup and the popup
            // stays open with nothing sent.
            if (koatex_es_brand is null ||
                koatex_es_grossbrand is null ||
                koatex_es_vegetation is null ||
                koatex_es_brandaussen is null ||
                koatex_es_brandunterirdisch is null ||
                koatex_es_cbrn is null ||
                koatex_es_werkstatt is null ||
                koatex_es_uebung is null ||
                koatex_ea_bbk is null ||
                koatex_ea_th is null ||
                koatex_ea_gg is null ||
                koatex_ea_sani is null ||
                koatex_ea_uebung is null ||
                CbRauchgas is null ||
                CbPAK is null ||
                CbChemikalie is null ||
                CbGas is null ||
                CbBiologisch is null ||
                CbAsbest is null ||
                CbPpe is null ||
                CbDeko is null ||
                EntryDauer is null ||
                EntryGefahrstoff is null ||
                EditorBemerkung is null)
            {
                await ShowAlertAsync(
                    "Popup-Fehler",
                    "Mindestens ein XAML-Element ist null. Prüfe x:Class/Namespace und Build Action (MauiXaml).",
                    "OK");
                return;
            }

            // Each checked box adds its fixed German label, in the order of these if statements
            // rather than the layout. Unchecked boxes add nothing, so a list may be empty.
            var szenarien = new List<string>();
            if (koatex_es_brand?.IsChecked == true)
                szenarien.Add("Brand im Wohngebäude");
            if (koatex_es_brandaussen?.IsChecked == true)
                szenarien.Add("Fahrzeug- sonstiger Brand im Freien");
            if (koatex_es_brandunterirdisch?.IsChecked == true)
                szenarien.Add("Brand in unterirdischen Anlagen");
            if (koatex_es_grossbrand?.IsChecked == true)
                szenarien.Add("Brand mit massiver Rauchentwicklung");
            if (koatex_es_vegetation?.IsChecked == true)
                szenarien.Add("Vegetationsbrand");
            if (koatex_es_cbrn?.IsChecked == true)
                szenarien.Add("CBRN-Einsatz");
            if (koatex_es_uebung?.IsChecked == true)
                szenarien.Add("Übung");
            if (koatex_es_werkstatt?.IsChecked == true)
                szenarien.Add("Werkstatttätigkeiten");

            var einsaetze = new List<string>();
            if (koatex_ea_bbk?.IsChecked == true)
                einsaetze.Add("Brandbekämpfung");
            if (koatex_ea_th?.IsChecked == true)
                einsaetze.Add("Technische Hilfe");
            if (koatex_ea_gg?.IsChecked == true)
                einsaetze.Add("Gefahrgut");
            if (koatex_ea_sani?.IsChecked == true)
                einsaetze.Add("Sanitätsdienst");
            if (koatex_ea_uebung?.IsChecked == true)
                einsaetze.Add("Übung");

            var expositionsarten = new List<string>();
            if (CbRauchgas?.IsChecked == true)
                expositionsarten.Add("Rauchgase");
            if (CbPAK?.IsChecked == true)
                expositionsarten.Add("PAK/Feinstaub");
            if (CbChemikalie?.IsChecked == true)
                expositionsarten.Add("Chemikalien");
            if (CbGas?.IsChecked == true)
                expositionsarten.Add("Gase/Dämpfe");
            if (CbBiologisch?.IsChecked == true)
                expositionsarten.Add("Biologische Stoffe");
            if (CbAsbest?.IsChecked == true)
                expositionsarten.Add("Asbestverdacht");

            // The duration stays null unless the text parses as a positive integer: "45" gives 45,
            // while "0", "-5", "abc" or an empty field give null.
            int? dauerMinuten = null;
            if (int.TryParse(EntryDauer?.Text, out var p1) && p1 > 0)
                dauerMinuten = p1;

            // Text fields that are empty or only whitespace become null, and others are trimmed,
            // so " Benzin " is stored as "Benzin". Unchecked protective-equipment and
            // decontamination boxes map to false.
            var dto = new KoAtExDokuCreateDto
            {
                einsatz_id = _einsatzId,
                einsatznummer = _einsatznummer,
                mitglied_id = SessionState.UserUuid,
                mitgliedvorname = _mitgliedvorname,
                mitgliednachname = _mitgliednachname,

                expositionsarten = expositionsarten,
                expositionsszenarien = szenarien,
                einsatzarten = einsaetze,

                pa_getragen = CbPpe?.IsChecked == true,
                dekontaminiert = CbDeko?.IsChecked == true,
                expodauer_minuten = dauerMinuten,
                gefahrstoff = string.IsNullOrWhiteSpace(EntryGefahrstoff?.Text)
                    ? null
                    : EntryGefahrstoff!.Text.Trim(),
                bemerkung = string.IsNullOrWhiteSpace(EditorBemerkung?.Text)
                    ? null
                    : EditorBemerkung!.Text.Trim()
            };

            // This is the only path that closes with a result, handing the DTO to whoever awaits
            // the popup.
            await CloseAsync(dto);
        }
        catch (Exception ex)
        {
            // Any exception leaves the popup open and shows the full exception text, stack trace
            // included.
            await ShowAlertAsync("Fehler beim Senden", ex.ToString(), "OK");
        }
    }


    /// <summary>
    /// Gibt die Page zurück, in der dieses Control gerade gehostet wird
    /// </summary>
    private Page? GetHostingPage()
    {
        return UiHost.GetHostPage(this);
    }

    private async Task ShowAlertAsync(
        string title,
        string message,
        string accept = "OK")
    {
        // With no hosting page the alert is skipped silently, and the caller carries on as if it
        // had been acknowledged.
        var page = GetHostingPage();
        if (page is null) return;

        // DisplayAlert must run on the UI thread, so a call from another thread is routed through
        // the page's dispatcher and still awaited.
        if (page.Dispatcher.IsDispatchRequired)
        {
            await page.Dispatcher.DispatchAsync(() =>
                page.DisplayAlert(title, message, accept));
        }
        else
        {
            await page.DisplayAlert(title, message, accept);
        }
    }
}
