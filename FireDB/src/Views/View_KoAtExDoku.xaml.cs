/*
 * Code-behind for a view that lets the signed-in member pick an incident, create a KoAtEx
 * documentation entry through a popup, list only their own entries, export them as a file into the
 * profile's Downloads folder, and delete all of them at once. Two injected data stores supply
 * incidents and entries, while export and bulk delete call the API directly through the page's
 * HTTP client. `SessionState.UserUuid` is the shared key: it filters the list, fills new entries,
 * scopes the export and selects what gets deleted. Every action ends by refreshing the list or
 * showing an alert on the owning `MainPage`.
 */
using System.Net;
using System.Text.Json;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using FireDB.Converters;
using FireDB.Models;
using FireDB.Services;
using FireDB.Views.Popups;

namespace FireDB.Views;

public partial class View_KoAtExDoku : ContentView
{
    private readonly MainPage _mainPage;
    private readonly IDataStoreStringId<
        EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> _storeEinsatz;
    private readonly IDataStoreStringId<
        KoAtExDokuReadDto, KoAtExDokuCreateDto, KoAtExDokuUpdateDto> _storeKoAtEx;

    public View_KoAtExDoku(
        MainPage mainPage,
        IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> storeEinsatz,
        IDataStoreStringId<KoAtExDokuReadDto, KoAtExDokuCreateDto, KoAtExDokuUpdateDto> storeKoAtEx)
    {
        InitializeComponent();
        _mainPage = mainPage;
        _storeEinsatz = storeEinsatz ?? throw new ArgumentNullException(nameof(storeEinsatz));
        _storeKoAtEx = storeKoAtEx ?? throw new ArgumentNullException(nameof(storeKoAtEx));

        // Fire-and-forget: the constructor does not wait, so the picker and list fill in later.
        // Errors in GetAllAsync for incidents are handled inside LoadAsync.
        _ = LoadAsync();
    }

    /// <summary>
    /// Fills the incident picker first, then the entry list. A failed incident load leaves an empty
    /// picker but still lets the list refresh run afterwards.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var einsaetze = await _storeEinsatz.GetAllAsync();
            PickerEinsatz.ItemsSource = einsaetze is null ? new List<EinsatzReadDto>() : einsaetze.ToList();
        }
        catch (Exception ex)
        {
            PickerEinsatz.ItemsSource = new List<EinsatzReadDto>();
            await _mainPage.DisplayAlert("KoAtEx", $"Laden fehlgeschlagen: {ex.Message}", "OK");
        }

        await RefreshListAsync();
    }

    /// <summary>
    /// Fetches every entry from the store and filters on the client side. Without a logged-in user
    /// id the list is empty rather than showing everyone's entries.
    /// </summary>
    private async Task RefreshListAsync()
    {
        try
        {
            var me = SessionState.UserUuid;
            var all = await _storeKoAtEx.GetAllAsync();

            // The id match ignores case, so "ABC-1" and "abc-1" count as the same member.
            var list = !string.IsNullOrWhiteSpace(me)
                ? all.Where(x => string.Equals(x.mitglied_id, me, StringComparison.OrdinalIgnoreCase))
                : Enumerable.Empty<KoAtExDokuReadDto>();

            ListEintraege.ItemsSource = list.ToList();
        }
        catch (Exception ex)
        {
            ListEintraege.ItemsSource = new List<KoAtExDokuReadDto>();
            await _mainPage.DisplayAlert("KoAtEx", $"Laden fehlgeschlagen: {ex.Message}", "OK");
        }
    }

    /// <summary>
    /// Needs a picked incident with a non-blank id before opening the popup. The popup is
    /// pre-filled with the incident number and the current user's name, which may be null when
    /// nobody is logged in.
    /// </summary>
    private async void BtnNeu_Clicked(object sender, EventArgs e)
    {
        var einsatz = PickerEinsatz.SelectedItem as EinsatzReadDto;
        if (einsatz is null || string.IsNullOrWhiteSpace(einsatz.einsatz_id))
        {
            await _mainPage.DisplayAlert("Einsatz fehlt", "Bitte Einsatz auswählen.", "OK");
            return;
        }

        var einsatz_id = einsatz.einsatz_id;
        var einsatznummer = einsatz.einsatznummer;

        var user = SessionState.CurrentUser;
        var vorname = user?.Vorname;
        var nachname = user?.Nachname;

        var popup = new KoAtExDokuPopup(einsatz_id, einsatznummer, vorname, nachname);

        KoAtExDokuCreateDto? dto = null;
        try
        {
            var result = await _mainPage.ShowPopupAsync<KoAtExDokuCreateDto>(popup);
            // Tapping outside the popup or closing it without a result means nothing is saved.
            if (result is null || result.WasDismissedByTappingOutsideOfPopup || result.Result is null)
                return;

            dto = result.Result;
        }
        catch
        {
            // If the typed call throws, the same popup is shown again through the untyped
            // overload, and its object result is cast. Anything that is not a create DTO cancels
            // the action.
            var res = await _mainPage.ShowPopupAsync(popup);
            dto = res as KoAtExDokuCreateDto;
            if (dto is null)
                return;
        }

        // mitglied_id setzen falls leer (angemeldeter Nutzer)
        dto.mitglied_id ??= SessionState.UserUuid;

        // The `??=` above only replaces null, so an empty or blank `mitglied_id` stays as it is
        // and is rejected here together with the case where nobody is logged in.
        if (string.IsNullOrWhiteSpace(dto.mitglied_id))
        {
            await _mainPage.DisplayAlert("Login erforderlich", "Bitte zuerst einloggen.", "OK");
            return;
        }

        try
        {
            await _storeKoAtEx.CreateAsync(dto);
            await RefreshListAsync();
            await _mainPage.DisplayAlert("Gespeichert", "Eintrag wurde angelegt.", "OK");
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private async void BtnRefresh_Clicked(object sender, EventArgs e)
        => await RefreshListAsync();

    private async void BtnExport_Clicked(object sender, EventArgs e)
    {
        try
        {
            var http = _mainPage.CreateApiClient();

            // Only a selection equal to "xlsx", ignoring case, picks xlsx. A null picker, no
            // selection or any other text falls back to csv.
            var format = (PickerFormat?.SelectedItem as string)?.ToLowerInvariant() == "xlsx" ? "xlsx" : "csv";
            var me = SessionState.UserUuid;

            var url = $"koatex_doku/export?format={format}";
            if (!string.IsNullOrWhiteSpace(me))
                url += $"&mitglied_id={Uri.EscapeDataString(me)}";

            // `ResponseHeadersRead` returns as soon as the headers arrive, so the body is streamed
            // straight into the file further down instead of being buffered first.
            var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();

            // Dateinamen aus Content-Disposition ziehen (falls vorhanden)
            var defaultFileName = $"KoAtEx_Dokumentation.{format}";
            // The RFC 5987 `filename*` value is preferred over the plain `filename`, and
            // surrounding quotes are stripped from either one.
            var fileName = defaultFileName;
            var cd = resp.Content.Headers.ContentDisposition;
            if (cd?.FileNameStar is not null && !string.IsNullOrWhiteSpace(cd.FileNameStar))
                fileName = cd.FileNameStar.Trim('"');
            else if (cd?.FileName is not null && !string.IsNullOrWhiteSpace(cd.FileName))
                fileName = cd.FileName.Trim('"');

            // Nur den reinen Dateinamen übernehmen (ohne Verzeichnisanteile)
            fileName = Path.GetFileName(fileName.Replace('\\', '/'));
            // Example: a header name of `..\evil.csv` becomes `../evil.csv` after the backslash
            // swap and then `evil.csv`. A name that reduces to nothing, `.` or `..` falls back to
            // the default name.
            if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
                fileName = defaultFileName;

            // Speicherort: Downloads-Ordner im Profil (robust, ohne Plattform-Permissions)
            var downloadsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");

            // Creates the Downloads folder if it does not exist yet. If it already exists, nothing
            // changes.
            Directory.CreateDirectory(downloadsDir);

            // A second guard against leaving the folder: the resolved path must start with the
            // Downloads path plus a trailing separator. Adding the separator stops a sibling such
            // as `Downloads2` from passing the prefix test.
            var fullPath = Path.GetFullPath(Path.Combine(downloadsDir, fileName));
            var baseDir = Path.GetFullPath(downloadsDir);
            if (!Path.EndsInDirectorySeparator(baseDir))
                baseDir += Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                fullPath = Path.Combine(baseDir, defaultFileName);

            await using var inStream = await resp.Content.ReadAsStreamAsync();
            // `File.Create` overwrites any existing file with the same name.
            await using var outStream = File.Create(fullPath);
            await inStream.CopyToAsync(outStream);

            await _mainPage.DisplayAlert("Export", $"Datei gespeichert:\n{fullPath}", "OK");
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Export fehlgeschlagen", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Requires a login and an explicit confirmation. The two-button `DisplayAlert` returns true
    /// only for "Ja, löschen".
    /// </summary>
    private async void BtnDeleteMine_Clicked(object sender, EventArgs e)
    {
        var me = SessionState.UserUuid;
        if (string.IsNullOrWhiteSpace(me))
        {
            await _mainPage.DisplayAlert("Login erforderlich", "Bitte zuerst einloggen.", "OK");
            return;
        }

        var ok = await _mainPage.DisplayAlert(
            "Löschen bestätigen",
            "Sollen wirklich alle deine KoAtEx-Einträge gelöscht werden?",
            "Ja, löschen",
            "Abbrechen");

        if (!ok) return;

        try
        {
            using var resp = await _mainPage.CreateApiClient().DeleteAsync($"koatex_doku/by_member/{me}");
            resp.EnsureSuccessStatusCode();

            // Stays 0 for a 204 response, an empty body or a body that none of the parse attempts
            // below can read. In those cases the message says that nothing was found or deleted.
            int deleted = 0;

            // Falls Server mal Anzahl zurückgibt (200 OK + Zahl), bestmöglich lesen:
            if (resp.StatusCode != HttpStatusCode.NoContent)
            {
                var raw = await resp.Content.ReadAsStringAsync();

                if (!string.IsNullOrWhiteSpace(raw))
                {
                    // 1) reiner JSON-Integer (z.B. 23)
                    try
                    {
                        // Succeeds only for a bare JSON integer such as `23`. A quoted `"23"`
                        // throws and moves on to the string trim, where it parses as 23.
                        deleted = JsonSerializer.Deserialize<int>(raw);
                    }
                    catch
                    {
                        // 2) "23" als String (mit Quotes) oder " 23 " ohne Quotes
                        var trimmed = raw.Trim().Trim('"');

                        if (int.TryParse(trimmed, out var asInt))
                        {
                            deleted = asInt;
                        }
                        else
                        {
                            // 3) JSON-Objekt wie { "count": 23 } oder { "deleted": 23 }
                            try
                            {
                                // Reached for bodies that are neither a bare integer nor a plain
                                // number string, for example `{"count":5}`, which gives 5. `count`
                                // is checked before `deleted`. A number outside the int range
                                // fails `TryGetInt32` and leaves 0.
                                using var doc = JsonDocument.Parse(raw);

                                if (doc.RootElement.ValueKind == JsonValueKind.Number)
                                {
                                    if (doc.RootElement.TryGetInt32(out var n))
                                        deleted = n;
                                }

                                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                                {
                                    if (doc.RootElement.TryGetProperty("count", out var p) && p.TryGetInt32(out var c))
                                        deleted = c;
                                    else if (doc.RootElement.TryGetProperty("deleted", out var p2) && p2.TryGetInt32(out var d))
                                        deleted = d;
                                }
                            }
                            catch
                            {
                                // Ignorieren → dann fällt unten 0 oder nur Standard-Text an
                            }
                        }
                    }
                }
            }


            // Reloads the list before the message so the view already shows what is left when the
            // alert appears.
            await RefreshListAsync();

            // Chooses the wording from the count: 0 gives the "none found" text, 1 the singular
            // form and, for example, 23 gives "23 Einträge gelöscht."
            var deletedMsg = deleted == 0
                ? "Keine Einträge gefunden/gelöscht."
                : deleted == 1
                    ? "Ein Eintrag gelöscht."
                    : $"{deleted} Einträge gelöscht.";

            await _mainPage.DisplayAlert("KoAtEx", deletedMsg, "OK");
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler beim Löschen", ex.Message, "OK");
        }
    }
}
