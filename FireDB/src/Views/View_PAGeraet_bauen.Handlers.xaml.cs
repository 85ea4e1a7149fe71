/*
 * Builds and manages a PA-Gerät configuration made of three parts: Flasche, Grundgeraet and
 * Lungenautomat. A device record reaches the shared `_config` field in one of three ways: a scan,
 * the search panel, or a POST that creates it. `_configPersisted` marks whether that record exists
 * on the server. After loading, handlers call `LoadMountedAsync` and `RefreshPickersFilterAsync`,
 * then derive the status badges, the finalize button and the traffic light from the result. The
 * search panel fetches the full device list and filters it in memory, and its rows drive the open,
 * delete and pool actions through each button's CommandParameter.
 */
using System.Net.Http.Json;
using FireDB.Models;
using FireDB.Models.AtemschutzModels;
using Microsoft.Maui.Controls;
using FireDB.KIAvatar;
using CommunityToolkit.Maui.Storage; 
using System.Globalization;

namespace FireDB.Views;

public partial class View_PAGeraet_bauen : ContentView, IOverlayAware 
{
    /// <summary>
    /// Switches the finalize button, title, hint and confirm texts between activation wording and
    /// save wording, depending on `IsConsumedPaSelected`. Controls that are null are skipped.
    /// </summary>
    private void UpdateFinalizeTexts()
    {
        if (BtnFinalize != null)
            BtnFinalize.Text = IsConsumedPaSelected ? "Aktivieren" : "Speichern";

        if (LblFinalizeTitle != null)
            LblFinalizeTitle.Text = IsConsumedPaSelected
                ? "PA-Gerät aktivieren"
                : "PA-Konfiguration speichern";

        if (LblFinalizeHint != null)
            LblFinalizeHint.Text = IsConsumedPaSelected
                ? "Das PA-Gerät ist aktuell als verbraucht markiert. Vor der Aktivierung können die Daten geprüft und bei Bedarf angepasst werden. Das Next-Check-Datum ist vorbelegt, kann aber manuell geändert werden."
                : "Bitte Angaben prüfen/ergänzen. Last-Check wird automatisch gesetzt. Next-Check wird vorausgefüllt und kann bei Bedarf manuell geändert werden.";

        if (BtnFinalizeConfirm != null)
            BtnFinalizeConfirm.Text = IsConsumedPaSelected ? "Aktivieren" : "Bestätigen";
    }

    // --- Button-Click-Handler für Demontage/Neu ---
    public async void BtnTopAction_Clicked(object sender, EventArgs e)
    {
        // The top button has two meanings. It dismounts every part when a consumed device with an
        // ID is loaded; otherwise it starts a new configuration.
        if (IsConsumedPaSelected && _config is not null && !string.IsNullOrWhiteSpace(_config.pageraet_id))
        {
            bool confirm = await UiHost.DisplayAlertAsync(
                "Alle Bestandteile demontieren",
                $"Sollen bei PA-Gerät {_config.pageraet_id} wirklich alle Bestandteile demontiert werden?",
                "Ja", "Abbrechen");
            if (!confirm) return;

            // A null result ends the handler and leaves `_config`, the selections and the UI
            // untouched.
            var conf = await ApiUnmountAsync("all");
            if (conf is null) return;

            // Takes the server's updated record and drops the local part selections, so pickers
            // and detail fields match the now empty device.
            _config = conf;
            _selFlasche = null;
            _selGrundgeraet = null;
            _selLungenautomat = null;

            // Empty DTOs blank the detail fields for each part.
            FillFlasche(new FlaschenReadDto());
            FillGrundgeraet(new GrundgeraeteReadDto());
            FillLungenautomat(new LungenautomatenReadDto());

            PickerFlasche.SelectedIndex = -1;
            PickerGrundgeraet.SelectedIndex = -1;
            PickerLungenautomat.SelectedIndex = -1;

            // With all three selections cleared, `EvaluateTrafficLight` scores three null dates as
            // 2 each, so the red dot lights.
            await RefreshPickersFilterAsync();
            UpdateStatusBadges();
            UpdateFinalizeButton();
            EvaluateTrafficLight();
            UpdatePaAktivBadge();
            await DisplayAlert("Demontage", "Alle Bestandteile des PA-Geräts wurden demontiert.", "OK");
        }
        else
        {
            BtnNewConfig_Clicked(sender, e);
        }
    }
    /// <summary>
    /// Formats a date as day.month.year with German culture, or returns "-" when there is no value.
    /// </summary>
    private static string D(DateTime? dt) =>
        dt.HasValue ? dt.Value.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) : "-";
    private Task DisplayAlert(string title, string msg, string cancel = "OK")
        => UiHost.DisplayAlertAsync(title, msg, cancel);

    /// <summary>
    /// All six mount and unmount buttons are switched together; no single part can be enabled on
    /// its own.
    /// </summary>
    private void SetMountButtonsEnabled(bool on)
    {
        BtnFlascheMount.IsEnabled = on;
        BtnFlascheUnmount.IsEnabled = on;
        BtnGrundgeraetMount.IsEnabled = on;
        BtnGrundgeraetUnmount.IsEnabled = on;
        BtnLungenautomatMount.IsEnabled = on;
        BtnLungenautomatUnmount.IsEnabled = on;
    }
    private void UpdateStatusBadges()
    {
        // Each badge shows "Montiert: <id>" when `_config` holds that part's ID. When the ID is
        // blank, or `_config` is null (the `?.` yields null), the badge is hidden and its text
        // emptied.
        if (!string.IsNullOrWhiteSpace(_config?.flasche_id))
        { LblFlascheStatus.IsVisible = true; LblFlascheStatus.Text = $"Montiert: {_config.flasche_id}"; }
        else { LblFlascheStatus.IsVisible = false; LblFlascheStatus.Text = ""; }

        if (!string.IsNullOrWhiteSpace(_config?.grundgeraet_id))
        { LblGgStatus.IsVisible = true; LblGgStatus.Text = $"Montiert: {_config.grundgeraet_id}"; }
        else { LblGgStatus.IsVisible = false; LblGgStatus.Text = ""; }

        if (!string.IsNullOrWhiteSpace(_config?.lungenautomat_id))
        { LblLaStatus.IsVisible = true; LblLaStatus.Text = $"Montiert: {_config.lungenautomat_id}"; }
        else { LblLaStatus.IsVisible = false; LblLaStatus.Text = ""; }
    }

    private void UpdateFinalizeButton()
    {
        // Finalizing is possible only when a config exists and all three part IDs are non-blank.
        BtnFinalize.IsEnabled = _config != null &&
                                 !string.IsNullOrWhiteSpace(_config.flasche_id) &&
                                 !string.IsNullOrWhiteSpace(_config.grundgeraet_id) &&
                                 !string.IsNullOrWhiteSpace(_config.lungenautomat_id);
    }

    // ======= NEU === New Config Button Reset ===
    private void ResetView()
    {
        // Clearing `_configPersisted` means a later `EnsureConfigExistsAsync` call will create a
        // fresh record on the server instead of reusing an old one.
        _config = null;
        _configPersisted = false;
        EntryConfigScan.Text = "";
        EntryPaId.Text = "";

        // Mounting stays disabled until a device is loaded or created again.
        SetMountButtonsEnabled(false);

        // Auswahl der Listen löschen
        _selFlasche = null;
        _selGrundgeraet = null;
        _selLungenautomat = null;

        PickerFlasche.SelectedIndex = -1;
        PickerGrundgeraet.SelectedIndex = -1;
        PickerLungenautomat.SelectedIndex = -1;

        // Anzeige der Barcode-Felder zurücksetzen
        FillFlasche(new FlaschenReadDto());
        FillGrundgeraet(new GrundgeraeteReadDto());
        FillLungenautomat(new LungenautomatenReadDto());

        UpdateStatusBadges();
        UpdateFinalizeButton();
        // Uses `ResetTrafficLight` rather than `EvaluateTrafficLight`, so all dots are off.
        // Evaluating three null selections would light red instead.
        ResetTrafficLight();
        UpdatePaAktivBadge();
        UpdateTopActionButton();
        UpdateFinalizeTexts();
    }
    private void ResetTrafficLight()
    {
        SetDot(DotGreen, false);
        SetDot(DotYellow, false);
        SetDot(DotRed, false);
    }

    private static void SetDot(Border dot, bool on, Color? color = null)
    {
        // When on, the dot is filled and outlined in the given color, defaulting to green. When
        // off, it has no fill and a gray outline, or Gainsboro in the dark theme. Stroke thickness
        // is reset to 1 on every call.
        var c = color ?? Colors.Green;
        dot.Background = on ? new SolidColorBrush(c) : null;
        var strokeColor = on ? c : (Application.Current.RequestedTheme == AppTheme.Dark ? Colors.Gainsboro : Colors.Gray);
        dot.Stroke = new SolidColorBrush(strokeColor);
        dot.StrokeThickness = 1;
    }

    private void EvaluateTrafficLight()
    {
        // Scores each currently selected part's next-check date, and the worst score picks the
        // color. Example: Flasche due in 10 days scores 1, Grundgeraet in 90 days scores 0, a
        // missing Lungenautomat scores 2; the max of 2 lights red.
        var scores = new List<int>
    {
        ScoreDate(_selFlasche?.flasche_nextcheck),
        ScoreDate(_selGrundgeraet?.grundgeraet_nextcheck),
        ScoreDate(_selLungenautomat?.lungenautomat_nextcheck),
    };

        var worst = scores.Max();
        // Clears all dots first, so exactly one dot is lit afterwards.
        ResetTrafficLight();

        if (worst == 0) SetDot(DotGreen, true, Colors.Green);
        else if (worst == 1) SetDot(DotYellow, true, Colors.Gold);
        else SetDot(DotRed, true, Colors.IndianRed);
    }

    private static int ScoreDate(DateTime? next)
    {
        // Scores 2 for a missing or past date, 1 for due today up to 30 days ahead, and 0 beyond
        // that. Only the date parts are compared, so the time of day is ignored. Example: due in
        // 30 days gives 30 ≤ 30, so 1; due in 31 days gives 0.
        if (next is null) return 2;                    // unbekannt/überfällig
        var today = DateTime.Today;
        if (next.Value.Date < today) return 2;         // überfällig
        if ((next.Value.Date - today).TotalDays <= 30) return 1; // bald fällig
        return 0;                                      // ok
    }
    private async Task ResolveScanAsync()
    {
        // Tries the code first as a device's main barcode. If that fails, it tries the part
        // barcodes in the order Flasche, Grundgeraet, Lungenautomat, and the first match wins.
        var code = EntryConfigScan.Text?.Trim();
        if (string.IsNullOrWhiteSpace(code)) return;

        var http = _mainPage.CreateApiClient();

        // 1) Versuch: PA-Gerät über Hauptcode
        try
        {
            // `GetFromJsonAsync` throws on a non-success status, so an unknown barcode lands in
            // the empty catch and falls through to the part lookups. The code is URL-escaped
            // before it goes into the path.
            var pa = await http.GetFromJsonAsync<PAGeraeteReadDto>($"pa_geraet/barcode/{Uri.EscapeDataString(code)}");
            _config = pa;
            if (_config is not null)
            {
                // The record came from the server, so it counts as persisted and no duplicate will
                // be created.
                _configPersisted = true;
                EntryPaId.Text = _config.pageraet_id ?? "";
                UpdatePaAktivBadge(); // NEU
                // Mounted parts are loaded before the picker filter is refreshed. Badges, the
                // finalize state and the traffic light are then derived from both.
                await LoadMountedAsync();
                await RefreshPickersFilterAsync();
                SetMountButtonsEnabled(true);

                UpdateStatusBadges();
                UpdateFinalizeButton();
                EvaluateTrafficLight();
                return;
            }
        }
        catch { /* 404 -> weiter */ }

        // 2) kein Hauptcode -> Bestandteile (Untercodes) erkennen
        if (await TryLoadFlascheByBarcode(code)) { }
        else if (await TryLoadGrundgeraetByBarcode(code)) { }
        else if (await TryLoadLungenautomatByBarcode(code)) { }

        // Runs whether or not any part lookup matched.
        EvaluateTrafficLight();
    }

    private async Task OpenSearchPanelAsync(string? preset = null)
    {
        // An explicit preset wins; otherwise the trimmed scan text prefills the search box. The
        // first load still passes null, so it lists all devices whatever text is shown.
        EntrySearch.Text = preset ?? EntryConfigScan.Text?.Trim();
        ListPaResults.ItemsSource = _paSearchResults;
        SearchPanel.IsVisible = true;
        await LoadPaSearchAsync(null);
    }

    private void CloseSearchPanel()
    {
        SearchPanel.IsVisible = false;
        // Results are cleared on close, so the next open starts from an empty list.
        _paSearchResults.Clear();
    }

    // Holt alle Fahrzeuge und baut ein Mapping:
    //  - Key   = fahrzeug_id  (so steht es in pa_geraet.zugewiesen_zu)
    //  - Value = anzeigbarer Name (Typ > Kennung > "Fahrzeug")
    private async Task<Dictionary<string, string>> LoadFahrzeugTypMapAsync()
    {
        // Keys compare case-insensitively. Blank IDs are skipped, and duplicate IDs collapse to
        // their first entry. The name falls back from `fahrzeug_typ` to `fahrzeug_kennung` to
        // "Fahrzeug". Any exception leaves the empty map, because `map` is only replaced after
        // `ToDictionary` succeeds.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var http = _mainPage.CreateApiClient();
            var fzList = await http.GetFromJsonAsync<List<FireDB.Models.FahrzeugReadDto>>("fahrzeug/")
                         ?? new List<FireDB.Models.FahrzeugReadDto>();

            map = fzList
                .Where(f => !string.IsNullOrWhiteSpace(f.fahrzeug_id))
                .GroupBy(f => f.fahrzeug_id!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.First().fahrzeug_typ
                         ?? g.First().fahrzeug_kennung
                         ?? "Fahrzeug",
                    StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // leise scheitern – Suche funktioniert auch ohne Mapping
        }
        return map;
    }

    // Client-seitige Suche ohne Fehlertoast
    private async Task LoadPaSearchAsync(string? query)
    {
        // Only the full-list request and the later steps reach the error dialog. The two exact
        // lookups below swallow their own failures.
        try
        {
            var http = _mainPage.CreateApiClient();

            // 1) Vollliste in Memory holen
            var all = await http.GetFromJsonAsync<List<PAGeraeteReadDto>>("pa_geraet")
                      ?? new List<PAGeraeteReadDto>();

            // 2) Client-seitige Filter (ID/PA-Barcode), substring + case-insensitive
            var filtered = string.IsNullOrWhiteSpace(query)
                ? all
                : all.Where(p =>
                        (p.pageraet_id?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
                        (p.pageraetbarcode?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
                     ).ToList();

            // 3) Exakter Treffer zusätzlich aufnehmen (ohne Fehlerdialog)
            if (!string.IsNullOrWhiteSpace(query))
            {
                // 3a) exakte /barcode/<query>
                try
                {
                    // An exact barcode hit is put first, unless a row with the same ID
                    // (case-insensitive) is already listed.
                    var byBarcode = await http.GetFromJsonAsync<PAGeraeteReadDto>($"pa_geraet/barcode/{Uri.EscapeDataString(query)}");
                    if (byBarcode is not null && !filtered.Any(r => string.Equals(r.pageraet_id, byBarcode.pageraet_id, StringComparison.OrdinalIgnoreCase)))
                        filtered.Insert(0, byBarcode);
                }
                catch { /* leise */ }

                // 3b) exakte /<pageraet_id>
                if (!filtered.Any(r => r.pageraet_id?.Equals(query, StringComparison.OrdinalIgnoreCase) ?? false))
                {
                    try
                    {
                        // Asked only when no listed row has exactly the query as its ID; a hit is
                        // appended at the end.
                        var byId = await http.GetFromJsonAsync<PAGeraeteReadDto>($"pa_geraet/{Uri.EscapeDataString(query)}");
                        if (byId is not null && !filtered.Any(r => string.Equals(r.pageraet_id, byId.pageraet_id, StringComparison.OrdinalIgnoreCase)))
                            filtered.Add(byId);
                    }
                    catch { /* leise */ }
                }
            }

            // 4) Fahrzeug-Typmap laden (für Label "Zugewiesen")
            var fahrzeugTypMap = await LoadFahrzeugTypMapAsync();

            // 5) Ergebnisliste aufbauen
            _paSearchResults.Clear();

            // Builds one view model per hit. The assignment label is "• Pool" for an empty value
            // or "pool", the mapped vehicle name for a known ID, and "unknown" otherwise. Example:
            // " LF2 " is trimmed to "LF2", which maps to its type, giving "• " plus that type.
            foreach (var pa in filtered)
            {
                var vm = new PaSearchVm(pa);

                // Label
                var raw = (pa.zugewiesen_zu ?? "").Trim();

                if (string.IsNullOrEmpty(raw) || string.Equals(raw, "pool", StringComparison.OrdinalIgnoreCase))
                {
                    vm.zugewiesen_label = "• Pool";
                }
                else if (fahrzeugTypMap.TryGetValue(raw, out var nice))
                {
                    vm.zugewiesen_label = "• " + nice;
                }
                else
                {
                    vm.zugewiesen_label = "• Zugewiesen (unbekannt)";
                }

                _paSearchResults.Add(vm);
            }

            LblSearchEmpty.Text = _paSearchResults.Count == 0 ? "Keine Treffer" : "";
        }
        catch (Exception ex)
        {
            await DisplayAlert("Fehler (Suche)", ex.Message, "OK");
        }
    }




    /// <summary>
    /// Re-runs the search with the trimmed text from the search box.
    /// </summary>
    public async void BtnSearchConfirm_Clicked(object sender, EventArgs e)
    {
        var q = EntrySearch.Text?.Trim();
        await LoadPaSearchAsync(q);
    }

    public async void BtnSearch_Clicked(object sender, EventArgs e)
    {
        // Panel öffnen + Suche initialisieren – keine Navigation
        await OpenSearchPanelAsync(preset: EntryConfigScan.Text?.Trim());
    }
    public void BtnSearchClose_Clicked(object sender, EventArgs e) => CloseSearchPanel();

    public async void ListPaResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Fetches the full record by ID and falls back to the row's model when the body is null.
        // The finally block clears the selection, so tapping the same row again raises
        // SelectionChanged once more.
        if (e.CurrentSelection?.FirstOrDefault() is not PaSearchVm sel) return;

        try
        {
            var http = _mainPage.CreateApiClient();
            var full = await http.GetFromJsonAsync<PAGeraeteReadDto>($"pa_geraet/{Uri.EscapeDataString(sel.pageraet_id)}");
            _config = full ?? sel.Model;
            _configPersisted = true;

            EntryPaId.Text = _config.pageraet_id ?? "";
            UpdatePaAktivBadge(); // NEU
            await LoadMountedAsync();
            await RefreshPickersFilterAsync();
            UpdateStatusBadges();
            UpdateFinalizeButton();
            EvaluateTrafficLight();

            SetMountButtonsEnabled(true);
            CloseSearchPanel();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Fehler (PA laden)", ex.Message, "OK");
        }
        finally { ListPaResults.SelectedItem = null; }
    }
    /// <summary>
    /// Always creates a new record, even when a device is already loaded. Errors from the POST are
    /// shown in a dialog.
    /// </summary>
    public async void BtnNewConfig_Clicked(object sender, EventArgs e)
    {
        try
        {
            await CreateOnServerAsync();
            await RefreshPickersFilterAsync();
            UpdateStatusBadges();
            UpdateFinalizeButton();
            UpdatePaAktivBadge();

            SetMountButtonsEnabled(true);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Fehler (Neues Gerät)", ex.Message, "OK");
        }
    }

    private async Task CreateOnServerAsync()
    {
        // A blank scan is sent as a null barcode. `EnsureSuccessStatusCode` throws on an error
        // status before `_config` is touched. A null body leaves `_config` null and the ID field
        // empty.
        var http = _mainPage.CreateApiClient();
        var scan = EntryConfigScan.Text?.Trim();
        var body = new
        {
            pageraetbarcode = string.IsNullOrWhiteSpace(scan) ? null : scan
        };

        var resp = await http.PostAsJsonAsync("pa_geraet", body);
        resp.EnsureSuccessStatusCode();
        var created = await resp.Content.ReadFromJsonAsync<PAGeraeteReadDto>();
        _config = created;
        _configPersisted = true;
        EntryPaId.Text = _config?.pageraet_id ?? "";
        UpdatePaAktivBadge();
        SetMountButtonsEnabled(true);
    }
    private async Task EnsureConfigExistsAsync()
    {
        // Creates a record only when there is no config, it has no ID, or it was never persisted.
        if (_config is null || string.IsNullOrWhiteSpace(_config.pageraet_id) || !_configPersisted)
        {
            await CreateOnServerAsync();
        }
    }

    public async void OnOpenPaClicked(object? sender, EventArgs e)
    {
        // Uses the row's model as-is without refetching, unlike the selection handler, and then
        // runs the same load sequence.
        if (sender is not Button btn || btn.CommandParameter is not PaSearchVm pa) return;

        try
        {
            // Config/PA laden + sichtbar machen
            _config = pa.Model;
            _configPersisted = true;
            EntryPaId.Text = _config?.pageraet_id ?? "";
            UpdatePaAktivBadge();


            // Montierte Bestandteile holen und Pickers filtern
            await LoadMountedAsync();
            await RefreshPickersFilterAsync();
            UpdateStatusBadges();
            UpdateFinalizeButton();
            SetMountButtonsEnabled(true);
            EvaluateTrafficLight();

        }
        catch (Exception ex)
        {
            await DisplayAlert("Fehler (Öffnen)", ex.Message, "OK");
        }
    }

    public async void OnDeletePaClicked(object? sender, EventArgs e)
    {
        if (sender is not Button b || b.CommandParameter is not PaSearchVm pa) return;

        var ok = await UiHost.DisplayAlertAsync(
            "Löschen bestätigen",
            $"PA-Gerät {pa.pageraet_id} wirklich endgültig löschen?",
            "Ja, löschen", "Abbrechen");
        // Nothing is deleted unless the user confirms.
        if (!ok) return;

        await DeletePaAsync(pa.Model);
    }


    private async Task DeletePaAsync(PAGeraeteReadDto pa)
    {
        try
        {
            var http = _mainPage.CreateApiClient();
            // On success, removes the matching row (ordinal ID compare) and resets the view when
            // the deleted device is the loaded one. It then refreshes the pickers. On failure, the
            // response body text is shown.
            var resp = await http.DeleteAsync($"pa_geraet/{Uri.EscapeDataString(pa.pageraet_id)}/");
            if (resp.IsSuccessStatusCode)
            {
                var hit = _paSearchResults.FirstOrDefault(x => x.pageraet_id == pa.pageraet_id);
                if (hit != null) _paSearchResults.Remove(hit);

                if (_config?.pageraet_id == pa.pageraet_id) ResetView();
                await RefreshPickersFilterAsync();
            }
            else
            {
                var body = await resp.Content.ReadAsStringAsync();
                await DisplayAlert("Fehler (Löschen)", body, "OK");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Fehler (Löschen)", ex.Message, "OK");
        }
    }


    private static string? TryGetStringProp(object? o, string propName)
    {
        // Reads a property by name via reflection and returns its ToString. It returns null for a
        // null object, a missing property or a null value.
        if (o is null) return null;
        var p = o.GetType().GetProperty(propName);
        return p?.GetValue(o)?.ToString();
    }

    // Handler: Button "Pool" in der Treffer-Zeile
    public async void OnPoolPaClicked(object? sender, EventArgs e)
    {
        // Because the ID is read by property name, any CommandParameter object with a
        // `pageraet_id` property works here.
        if (sender is not Button btn || btn.CommandParameter is null) return;

        // Robust: pageraet_id aus dem aktuellen Element lesen
        var paId = TryGetStringProp(btn.CommandParameter, "pageraet_id");
        if (string.IsNullOrWhiteSpace(paId))
        {
            await DisplayAlert("Hinweis", "Konnte pageraet_id nicht ermitteln.", "OK");
            return;
        }

        try
        {
            var http = _mainPage.CreateApiClient();

            // PATCH: zugewiesen_zu = "pool"
            using var resp = await http.PatchAsJsonAsync(
                $"pa_geraet/{Uri.EscapeDataString(paId)}",
                new { zugewiesen_zu = "pool" });

            // The server's response body is shown as the error text.
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync();
                await DisplayAlert("Fehler (Pool)", body, "OK");
                return;
            }

            // Wenn dieses PA gerade im Kopf geladen ist, direkt aktualisieren
            if (string.Equals(_config?.pageraet_id, paId, StringComparison.OrdinalIgnoreCase))
            {
                // The loaded device is compared case-insensitively. It is updated from the PATCH
                // response, falling back to a GET when that body deserializes to null. Any failure
                // keeps the old `_config`.
                try
                {
                    var updated = await resp.Content.ReadFromJsonAsync<PAGeraeteReadDto>()
                                  ?? await http.GetFromJsonAsync<PAGeraeteReadDto>($"pa_geraet/{Uri.EscapeDataString(paId)}");
                    _config = updated;

                    // Label "Zugewiesen" im Kopf aktualisieren
                    UpdatePaAktivBadge();
                }
                catch { /* leise ignorieren */ }
            }

            // Suche mit aktuellem Suchtext neu laden, damit das Label im Treffer sofort wechselt
            await LoadPaSearchAsync(EntrySearch.Text?.Trim());

            // Confirms only after the search list has been reloaded with the new label.
            await DisplayAlert("OK", $"PA-Gerät {paId} wurde dem Pool zugewiesen.", "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Fehler (Pool)", ex.Message, "OK");
        }
    }





    public void PickerFlasche_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Details are filled only when the selected item has the expected type. The traffic light
        // is re-evaluated on every index change, including a cleared selection.
        if (PickerFlasche.SelectedItem is FlaschenReadDto f)
            FillFlasche(f);
        EvaluateTrafficLight(); // NEU
    }

    public void PickerGrundgeraet_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (PickerGrundgeraet.SelectedItem is GrundgeraeteReadDto g)
            FillGrundgeraet(g);
        EvaluateTrafficLight(); // NEU
    }

    public void PickerLungenautomat_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (PickerLungenautomat.SelectedItem is LungenautomatenReadDto l)
            FillLungenautomat(l);
        EvaluateTrafficLight(); // NEU
    }

    // ---------- Scans ----------
    public async void EntryConfigScan_Completed(object? sender, EventArgs e)
    {
        // Runs the scan resolution when the scan field is completed.
        await ResolveScanAsync();
    }

    public async void EntryFlascheBarcode_Completed(object? sender, EventArgs e)
    {
        var code = EntryFlascheBarcode.Text?.Trim();
        // A blank code skips the lookup. The traffic light updates only when the barcode matched a
        // Flasche.
        var ok = !string.IsNullOrWhiteSpace(code) && await TryLoadFlascheByBarcode(code);
        if (ok) EvaluateTrafficLight(); // NEU
    }

    public async void EntryGrundgeraetBarcode_Completed(object? sender, EventArgs e)
    {
        var code = EntryGrundgeraetBarcode.Text?.Trim();
        // Same flow as the Flasche field, using the Grundgeraet barcode lookup.
        var ok = !string.IsNullOrWhiteSpace(code) && await TryLoadGrundgeraetByBarcode(code);
        if (ok) EvaluateTrafficLight(); // NEU
    }

    public async void EntryLungenautomatBarcode_Completed(object? sender, EventArgs e)
    {
        var code = EntryLungenautomatBarcode.Text?.Trim();
        // Same flow as the Flasche field, using the Lungenautomat barcode lookup.
        var ok = !string.IsNullOrWhiteSpace(code) && await TryLoadLungenautomatByBarcode(code);
        if (ok) EvaluateTrafficLight(); // NEU
    }
}
