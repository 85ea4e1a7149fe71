/*
 * Backs a dashboard view that loads all Einsätze and Dienste into two pickers, remembers the
 * current picker selections, and pushes sub-views that share the injected stores and the host
 * page. The selected Einsatz or Dienst feeds two export handlers. Each handler checks and
 * normalizes the item's number, asks the API for an XLSX stream, and writes it to the Downloads
 * folder under the user profile. Exports only work after the Loaded handler has filled the pickers
 * and the user has picked an item. Every failure is shown to the user as an alert instead of being
 * thrown.
 */
using System.Text.Json;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Services;

namespace FireDB.Views;

public partial class View_Ortsbrandmeister : ContentView
{
    /// <summary>
    /// Host page that supplies navigation through PushView, alerts through DisplayAlert, and the
    /// Api client used by both exports.
    /// </summary>
    private readonly MainPage _mainPage;

    // Stores
    private readonly IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> _storeFahrzeug;
    private readonly IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> _storeEinsatz;
    private readonly IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto> _storeDienst;
    private readonly MitgliedMaschinistenAnzeigeStore _maschiAnzeigeStore;

    // Auswahl
    private EinsatzReadDto? _ausgewaehlterEinsatz;
    private DienstReadDto? _ausgewaehlterDienst;

    public View_Ortsbrandmeister(
        MainPage mainPage,
        IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> storeFahrzeug,
        IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> storeEinsatz,
        IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto> storeDienst,
        MitgliedMaschinistenAnzeigeStore maschiAnzeigeStore)
    {
        InitializeComponent();

        _mainPage = mainPage;
        _storeFahrzeug = storeFahrzeug;
        _storeEinsatz = storeEinsatz;
        _storeDienst = storeDienst;
        _maschiAnzeigeStore = maschiAnzeigeStore;
    }

    /// <summary>
    /// Turns any value into an int and never throws. Null gives 0, a string is parsed with TryParse
    /// ("12" gives 12, "abc" gives 0), other values go through Convert.ToInt32 (3.7 gives 4), and
    /// any conversion failure gives 0.
    /// </summary>
    private static int ToInt(object? v)
    {
        if (v is null) return 0;
        if (v is string s) return int.TryParse(s, out var i) ? i : 0;
        try { return Convert.ToInt32(v); } catch { return 0; }
    }

    /// <summary>
    /// Dienste are awaited before Einsätze, so a failure in the first call skips the second. In
    /// that case neither picker gets a source, and only the alert is shown.
    /// </summary>
    private async void ContentView_Admin_Loaded(object sender, EventArgs e)
    {
        try
        {
            // A null result from the store becomes an empty list, so the picker gets an empty
            // source instead of null.
            var dienste = (await _storeDienst.GetAllAsync())?.ToList() ?? new List<DienstReadDto>();
            var einsaetze = (await _storeEinsatz.GetAllAsync())?.ToList() ?? new List<EinsatzReadDto>();

            DienstPicker.ItemsSource = dienste;
            EinsatzPicker.ItemsSource = einsaetze;
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler (Laden)", ex.Message, "OK");
        }
    }

    // -------- Handler: Picker --------

    private void EinsatzPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // The `as` cast yields null when nothing is selected, which the export handlers check
        // before doing anything else.
        _ausgewaehlterEinsatz = EinsatzPicker.SelectedItem as EinsatzReadDto;
    }

    private void DienstPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        _ausgewaehlterDienst = DienstPicker.SelectedItem as DienstReadDto;
    }

    // -------- Handler: Buttons --------

    // "Mitglieder" -> Mitglieder-Main
    private void BtnMitglied_Anlegen_Clicked(object sender, EventArgs e)
    {
         // Each click builds a fresh view that shares this view's store instances, so changes made
         // there are seen here on the next load.
         _mainPage.PushView(new View_Mitglieder_Main(_mainPage, _storeFahrzeug, _maschiAnzeigeStore));
    }

    private void BtnEmailEingang_Clicked(object sender, EventArgs e)
    {
        // The email service is resolved from the service container at click time rather than
        // injected through the constructor.
        var svc = Helpers.ServiceHelper.GetRequiredService<Services.IEmailMonitorService>();
        _mainPage.PushView(new View_EmailEingang(_mainPage, svc, null));
    }

    // "Einsätze" -> Einsatz-Main
    private void BtnEinsatz_anlegen_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Einsaetze_Main(_mainPage, _storeEinsatz));
    }

    // "Fahrzeuge" -> Fahrzeug-Main
    private void BtnFahrzeug_anlegen_Clicked(object sender, EventArgs e)
    {
         _mainPage.PushView(new View_Fahrzeuge_Main(_mainPage, _storeFahrzeug));
    }

    // "Einsatzbericht" -> Berichte
    private void BtnEinsatzbericht_Clicked(object sender, EventArgs e)
    {
         _mainPage.PushView(new View_Einsatzbericht_Main(_mainPage, _storeEinsatz)); 
    }

    // "Dienste" -> Dienste anlegen
    private void BtnDienst_anlegen_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Dienste_Main(_mainPage, _storeDienst));
    }

    private async void Btn_Einsatzbeteiligung_Export_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (_ausgewaehlterEinsatz is null)
            {
                await _mainPage.DisplayAlert("Hinweis", "Bitte zuerst einen Einsatz wählen.", "OK");
                return;
            }

            // Only an exact ten-digit number is accepted. The resulting digit-only string is safe
            // to use directly in the file name below.
            var einsatzNrStr = NormalizeEinsatznummer(_ausgewaehlterEinsatz.einsatznummer);
            if (einsatzNrStr is null)
            {
                await _mainPage.DisplayAlert("Hinweis", "Ungültige Einsatz-Nummer.", "OK");
                return;
            }

            // The stream stays open until the method ends, after it has been copied into the file.
            using var stream = await _mainPage.Api.ExportEinsatzteilnahmenXlsxAsync(einsatzNrStr);

            var fileName = $"Einsatz_{einsatzNrStr}_Teilnahmen.xlsx";
            var downloads = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");

            var filePath = System.IO.Path.Combine(downloads, fileName);

            // File.Create overwrites an earlier export of the same Einsatz. The inner using closes
            // the file before the success alert is shown.
            using (var fs = System.IO.File.Create(filePath))
                await stream.CopyToAsync(fs);

            await _mainPage.DisplayAlert("Export", $"Gespeichert: {filePath}", "OK");
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler (Export)", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Returns the number of participations found via the JSON endpoint. Any exception, such as a
    /// 404, gives -1, so callers can tell "none found" (0) from "could not check" (-1).
    /// </summary>
    private async Task<int> ProbeDienstTeilnahmenCountAsync(string dienstNrStr)
    {
        try
        {
            var list = await _mainPage.Api.GetDienstteilnahmenByNummerAsync(dienstNrStr);
            return list.Count;
        }
        catch (Exception)
        {
            // 404 o.ä. ist ok: dann gibt's eben keine Teilnahmen zu exportieren
            return -1;
        }
    }

    private async void Btn_Dienstbeteiligung_Export_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (_ausgewaehlterDienst is null)
            {
                await _mainPage.DisplayAlert("Hinweis", "Bitte zuerst einen Dienst wählen.", "OK");
                return;
            }

            var dienstNrStr = (_ausgewaehlterDienst.dienstnummer ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(dienstNrStr))
            {
                await _mainPage.DisplayAlert("Hinweis", "Ungültige Dienst-Nummer.", "OK");
                return;
            }

            var teilnahmenCount = await ProbeDienstTeilnahmenCountAsync(dienstNrStr);
            // Only a confirmed 0 triggers the notice. A probe result of -1 continues silently to
            // the export.
            if (teilnahmenCount == 0)
            {
                await _mainPage.DisplayAlert("Hinweis", $"Für Dienst {dienstNrStr} sind aktuell (per JSON) keine Teilnahmen vorhanden.", "OK");
                // nicht returnen: falls DB doch welche hat, soll der Export das sehen
            }

            using var stream = await _mainPage.Api.ExportDienstteilnahmenXlsxAsync(dienstNrStr);
            // Path separators and colons are replaced so the number cannot form subfolders or an
            // invalid name; for example "D/12:3" becomes "D-12-3".
            var safeNr = dienstNrStr.Replace('\\', '-').Replace('/', '-').Replace(':', '-');
            var fileName = $"Dienst_{safeNr}_Teilnahmen.xlsx";

            var downloads = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");

            var filePath = Path.Combine(downloads, fileName);

            using (var fs = File.Create(filePath))
                await stream.CopyToAsync(fs);

            await _mainPage.DisplayAlert("Export", $"Gespeichert: {filePath}", "OK");
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler (Export)", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Trims whitespace and leading '#' characters, then requires exactly ten digits. For example "
    /// #0123456789 " gives "0123456789", while "12345" or "01234A6789" give null.
    /// </summary>
    private static string? NormalizeEinsatznummer(string? raw)
    {
        var s = (raw ?? string.Empty).Trim().TrimStart('#');
        if (s.Length != 10 || !s.All(char.IsDigit))
            return null;
        return s;
    }

}
