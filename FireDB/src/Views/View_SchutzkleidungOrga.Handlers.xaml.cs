/*
 * Code-behind handlers for the protective-clothing view, covering barcode lookup, a detail
 * overlay, a catalog of manufacturer/model entries and a stock list with per-row actions. A
 * scanned or selected barcode is probed against each clothing type's API endpoint, and the first
 * hit fills the overlay, sets _foundItem/_foundApiTyp and enables actions; a miss switches the
 * overlay to the "not present" state. Catalog data lives in the master list _katalogAll, and
 * ApplyKatalogFilter rebuilds the bound _katalogView from it on the UI thread. _editKatalogId
 * decides whether saving the catalog form creates or updates an entry. Stock rows are deleted
 * through the store matching their ApiTyp, or edited by reopening the barcode overlay.
 */
using System.Net.Http.Json;
using FireDB.Models;
using FireDB.Models.SchutzkleidungModels;

namespace FireDB.Views;

public partial class View_SchutzkleidungOrga : ContentView
{
    // ---- Mapping Anzeige <-> API ----
    private static readonly string[] DISPLAY_TYPES = new[]
    {
        "Helm", "Jacke", "Hose", "Handschuhe PA", "Handschuhe TH", "Stiefel"
    };

    /// <summary>
    /// Case-insensitive map from picker labels to API path segments; its values are also the ApiTyp
    /// strings matched in the stock delete switch and in GetGroessenFor.
    /// </summary>
    private static readonly Dictionary<string, string> DisplayToApi = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Helm"] = "helm",
        ["Jacke"] = "jacke",
        ["Hose"] = "hose",
        ["Handschuhe PA"] = "handschuhe_pa",
        ["Handschuhe TH"] = "handschuhe_th",
        ["Stiefel"] = "stiefel"
    };

    /// <summary>
    /// Inverse map built from DisplayToApi. ToDictionary throws during type initialisation if two
    /// labels ever share one API value, so the values must stay unique.
    /// </summary>
    private static readonly Dictionary<string, string> ApiToDisplay =
        DisplayToApi.ToDictionary(k => k.Value, v => v.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves the assignment label in priority order: the ready-made ZugewiesenAnText, then the
    /// raw zugewiesen_zu value, where blank or "pool" in any casing gives "Pool". Otherwise the
    /// member whose MitgliedId matches gives the name, and an unknown id is shown as-is. This
    /// depends on LoadMitgliederAsync having filled _mitglieder.
    /// </summary>
    private string GetZuweisungsText(SchutzkleidungReadBase? item)
    {
        var zugewiesenAnText = item?.ZugewiesenAnText;
        if (!string.IsNullOrWhiteSpace(zugewiesenAnText))
            return zugewiesenAnText!;

        // Read through dynamic, so the member is bound at runtime; the "as string" cast yields
        // null for a non-string value, which then falls through to "Pool".
        string? raw = ((dynamic?)item)?.zugewiesen_zu as string;
        if (string.IsNullOrWhiteSpace(raw) || raw.Equals("pool", StringComparison.OrdinalIgnoreCase))
            return "Pool";

        var member = _mitglieder
            .FirstOrDefault(x => string.Equals(x.MitgliedId, raw, StringComparison.OrdinalIgnoreCase));

        return member?.FullName ?? raw;
    }

    /// <summary>
    /// Probes every clothing type's barcode endpoint and returns the first item found together with
    /// its API type. Returns (null, null) when no endpoint yields an item.
    /// </summary>
    private async Task<(SchutzkleidungReadBase?, string?)> TryFindExistingAsync(string barcode)
    {
        var api = _mainPage.CreateApiClient();

        foreach (var apiTyp in DisplayToApi.Values)
        {
            try
            {
                // The barcode is URL-escaped so characters such as '/' or '?' stay inside the path
                // segment.
                var url = $"schutz/{apiTyp}/barcode/{Uri.EscapeDataString(barcode)}";
                // GET-Dto für alle Typen ist schutz_helm_read_dto (Felder passen für alle SchutzkleidungReadBase-abgeleiteten)
                var dto = await api.GetFromJsonAsync<SchutzHelmReadDto>(url);
                // GetFromJsonAsync throws on a non-success status (e.g. 404 for the wrong type),
                // so the catch below is how a miss moves on to the next type.
                if (dto != null)
                    return (dto, apiTyp);
            }
            catch
            {
                // ignorieren, prüfe nächsten Typ
            }
        }
        // No type matched; the caller treats this as "not present".
        return (null, null);
    }

    /// <summary>
    /// Loads member summaries sorted by last name, then first name, wraps each as MitgliedReadDtoEx
    /// and binds the list to the member picker. On any failure _mitglieder keeps its previous value
    /// and no error is shown.
    /// </summary>
    private async Task LoadMitgliederAsync()
    {
        try
        {

            var list = await _memberStore.GetSummariesAsync();
            _mitglieder = list
                .OrderBy(m => m.Nachname).ThenBy(m => m.Vorname)
                .Select(m => new MitgliedReadDtoEx(m)) // QuavivelMemberSummaryDto -> MitgliedReadDtoEx
                .ToList();

            // The picker may not exist yet, so only the list is stored in that case.
            if (PkMitglied is not null)
                PkMitglied.ItemsSource = _mitglieder;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the selectable sizes for an API type; each call builds a new list, and an unknown
    /// type gets an empty list.
    /// </summary>
    private static List<string> GetGroessenFor(string apiTyp)
    {
        switch (apiTyp)
        {
            // Enumerable.Range takes (start, count), so the last value is start + count - 1.
            case "stiefel": return Enumerable.Range(36, 16).Select(i => i.ToString()).ToList(); // 36–51
            case "handschuhe_pa": return Enumerable.Range(6, 7).Select(i => i.ToString()).ToList();            // 6–12
            case "handschuhe_th": return Enumerable.Range(6, 7).Select(i => i.ToString()).ToList();            // 6–12
            case "helm": return new() { "S", "M", "L", "XL" };
            case "jacke": return new() { "44", "46", "48", "50", "52", "54", "56", "58", "60", "62", "64", "66" };
            case "hose": return new() { "44", "46", "48", "50", "52", "54", "56", "58", "60", "62", "64", "66" };
            default: return new();
        }
    }

    /// <summary>
    /// Opens the detail overlay for a barcode: trims it, stores it in _enteredBarcode, looks it up,
    /// then fills the fields and switches the buttons for the found or not-found state.
    /// </summary>
    private async Task OpenOverlayForBarcodeAsync(string code)
    {
        var barcode = (code ?? string.Empty).Trim();
        // Null or whitespace-only input stops here, before any API call or state change.
        if (string.IsNullOrWhiteSpace(barcode))
        {
            await UiHost.DisplayAlertAsync("Hinweis", "Kein Barcode vorhanden.", "OK");
            return;
        }

        _enteredBarcode = barcode;
        LblBarcode.Text = barcode;

        var (existing, apiTyp) = await TryFindExistingAsync(barcode);
        _foundItem = existing;
        _foundApiTyp = apiTyp;

        // Both the item and its type are required to count as found.
        if (_foundItem != null && !string.IsNullOrWhiteSpace(_foundApiTyp))
        {
            OverlayTitle.Text = "Schutzkleidung – vorhanden";
            // Falls back to the raw API type if it has no display label.
            LblTyp.Text = ApiToDisplay.TryGetValue(_foundApiTyp, out var d) ? d : _foundApiTyp;
            TxtGroesse.Text = _foundItem.groesse;
            LblZugewiesen.Text = GetZuweisungsText(_foundItem);


            // Actions
            BtnWaesche.IsEnabled = true;
            // The pool action is offered only when IsInPool reports the item as not already in the
            // pool.
            BtnPool.IsEnabled = !IsInPool(_foundItem);
            BtnReparatur.IsEnabled = true;
            BtnDefekt.IsEnabled = true;
            // Creating a new item is offered only in the not-found state, where it becomes
            // visible.
            BtnNeuAnlegen.IsVisible = false;
            BtnZuweisen.IsEnabled = true;

        }
        else
        {
            OverlayTitle.Text = "Schutzkleidung – nicht vorhanden";
            LblTyp.Text = "";
            TxtGroesse.Text = "";
            LblZugewiesen.Text = "";

            BtnWaesche.IsEnabled = false;
            BtnPool.IsEnabled = false;
            BtnReparatur.IsEnabled = false;
            BtnDefekt.IsEnabled = false;
            BtnNeuAnlegen.IsVisible = true;
            BtnZuweisen.IsEnabled = false;
        }

        // Resets the overlay to its overview page, so a page left open from an earlier item is not
        // shown.
        ShowPage("overview");
        OverlayRoot.IsVisible = true;

        await Task.Delay(10);
        OverlayCard.TranslationY = 0;
    }

    /// <summary>
    /// Opens the catalog form in create mode: fields cleared, edit id reset and the first type
    /// ("Helm") preselected.
    /// </summary>
    private void BtnOpenKatalogOverlay_Clicked(object sender, EventArgs e)
    {

        EntHersteller.Text = "";
        EntModell.Text = "";
        _editKatalogId = null;
        if (DISPLAY_TYPES.Length > 0)
            PkKatalogTyp.SelectedItem = DISPLAY_TYPES[0];
        else
            PkKatalogTyp.SelectedItem = null;



        OverlayKatalog.IsVisible = true;
    }
    private void BtnKatalogClose_Clicked(object sender, EventArgs e)
    {
        // Clears edit mode so the next opening of the form through any other path does not update
        // the old entry.
        _editKatalogId = null; // ⬅ sicherheitshalber
        OverlayKatalog.IsVisible = false;
    }

    /// <summary>
    /// Saves the catalog form. A set _editKatalogId makes it an update of that id, otherwise a
    /// create; blank manufacturer, model or type stops with a hint before any call.
    /// </summary>
    private async void BtnKatalogAnlegen_Clicked(object sender, EventArgs e)
    {
        var hersteller = (EntHersteller.Text ?? "").Trim();
        var modell = (EntModell.Text ?? "").Trim();
        var typ = PkKatalogTyp.SelectedItem as string;

        if (string.IsNullOrWhiteSpace(hersteller) || string.IsNullOrWhiteSpace(modell))
        { await UiHost.DisplayAlertAsync("Hinweis", "Bitte Hersteller und Modell ausfüllen.", "OK"); return; }

        if (string.IsNullOrWhiteSpace(typ))
        { await UiHost.DisplayAlertAsync("Hinweis", "Bitte einen Typ auswählen.", "OK"); return; }

        try
        {
            SchutzKatalogReadDto? resp;

            if (_editKatalogId is int id)
            {
                // UPDATE
                resp = await _storeSchutzKatalog.UpdateAsync(id, new SchutzKatalogCreateDto
                {
                    Hersteller = hersteller,
                    Modell = modell,
                    Typ = typ
                });

                // lokalen Eintrag aktualisieren
                var existing = _katalogAll.FirstOrDefault(x => x.KatalogId == id);
                // Patches the local entry with the server's values, falling back to the entered
                // ones if the response is null.
                if (existing != null)
                {
                    existing.Hersteller = resp?.Hersteller ?? hersteller;
                    existing.Modell = resp?.Modell ?? modell;
                    existing.Typ = resp?.Typ ?? typ;
                }
            }
            else
            {
                // CREATE
                resp = await _storeSchutzKatalog.CreateAsync(new SchutzKatalogCreateDto
                {
                    Hersteller = hersteller,
                    Modell = modell,
                    Typ = typ
                });

                // A created entry is added only when the server returned it.
                if (resp != null)
                    _katalogAll.Add(resp);
            }

            // Leaves edit mode so the next save creates again.
            _editKatalogId = null;

            // UI aktualisieren (Katalog + Dropdowns)
            ApplyKatalogFilter();
            // Reloads the full catalog from the server after the local change, then the
            // manufacturer list. The manufacturer must be selected before its models are loaded,
            // and the model is selected after that load, so the dropdowns end on the saved entry.
            await ReloadKatalogAsync();
            await LoadHerstellerAsync();
            PkHersteller.SelectedItem = hersteller;
            await LoadModelleForSelectedHerstellerAsync();
            PkModell.SelectedItem = modell;

            OverlayKatalog.IsVisible = false;
        }
        catch (Exception ex)
        {
            // On failure the form stays open with its input, so the user can retry.
            await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
        }
    }

    // ---------- BESTAND ----------
    private async void CvBestand_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // Clearing the selection lets the same row be tapped again; the SelectionChanged this
            // triggers has an empty selection and returns here.
            if (e.CurrentSelection?.FirstOrDefault() is not BestandRow sel) return;
            CvBestand.SelectedItem = null;
            await HandleBestandRowActionAsync(sel);
        }
        catch (Exception ex)
        {
            await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
        }
    }
    /// <summary>
    /// Shows Bearbeiten/Löschen for a stock row; "Schließen" or dismissing matches neither branch
    /// and does nothing.
    /// </summary>
    private async Task HandleBestandRowActionAsync(BestandRow sel)
    {
        var action = await UiHost.DisplayActionSheetAsync($"{sel.Typ} • {sel.Modell}", "Schließen", null, "Bearbeiten", "Löschen");
        if (action == "Löschen")
        {
            var ok = await UiHost.DisplayAlertAsync("Löschen?", $"Eintrag „{sel.Typ} / {sel.Modell}“ dauerhaft löschen?", "Ja", "Nein");
            if (!ok) return;

            // Store je nach ApiTyp wählen (Anzeige).
            // Deine Stores arbeiten ApiTyp-basiert; wir mappen hier auf die Store-Funktionen.
            bool success = sel.ApiTyp switch
            {
                "helm" => await _storeHelm.DeleteAsync(sel.SchutzId),
                "jacke" => await _storeJacke.DeleteAsync(sel.SchutzId),
                "hose" => await _storeHose.DeleteAsync(sel.SchutzId),
                "handschuhe_pa" => await _storeHpa.DeleteAsync(sel.SchutzId),
                "handschuhe_th" => await _storeHth.DeleteAsync(sel.SchutzId),
                "stiefel" => await _storeStiefel.DeleteAsync(sel.SchutzId),
                _ => false
            };

            // An unknown ApiTyp counts as failure, like a failed delete.
            if (!success)
            {
                await UiHost.DisplayAlertAsync("Fehler", "Löschen fehlgeschlagen.", "OK");
                return;
            }

            // Aus Master-Liste entfernen & Filter neu anwenden
            var master = _bestandAll.FirstOrDefault(r => r.SchutzId == sel.SchutzId && r.ApiTyp == sel.ApiTyp);
            // The row is matched on both SchutzId and ApiTyp, so a row of another type with the
            // same id stays.
            if (master != null) _bestandAll.Remove(master);
            ApplyBestandFilter();
        }
        else if (action == "Bearbeiten")
        {
            // Rows without a barcode cannot be edited, because editing goes through the barcode
            // lookup.
            if (!string.IsNullOrWhiteSpace(sel.Barcode))
            {
                // Standard-Flow: Overlay per Barcode öffnen (Details/Bearbeiten)
                await OpenOverlayForBarcodeAsync(sel.Barcode!);
            }
            else
            {
                await UiHost.DisplayAlertAsync("Hinweis", "Kein Barcode gespeichert – Bearbeiten über Overlay per Barcode nicht möglich.", "OK");
            }
        }
    }

    // ---------- KATALOG ----------
    private async void CvKatalog_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (e.CurrentSelection?.FirstOrDefault() is not SchutzKatalogReadDto sel) return;
            CvKatalog.SelectedItem = null;
            await HandleKatalogRowActionAsync(sel);
        }
        catch (Exception ex)
        {
            await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
        }
    }
    /// <summary>
    /// Replaces _katalogAll with the server catalog sorted by manufacturer, then model, and
    /// reapplies the filter. On failure both lists are emptied after the alert.
    /// </summary>
    private async Task ReloadKatalogAsync()
    {
        // Store liefert IReadOnlyList<SchutzKatalogReadDto>
        try
        {
            var all = await _storeSchutzKatalog.GetAllAsync();

            // Alles, was die Collection berührt, im UI-Thread ausführen
            RunOnUi(() =>
            {
                _katalogAll.Clear();
                foreach (var it in all.OrderBy(i => i.Hersteller, StringComparer.CurrentCultureIgnoreCase)
                                    .ThenBy(i => i.Modell, StringComparer.CurrentCultureIgnoreCase))
                {
                    _katalogAll.Add(it);
                }
                ApplyKatalogFilter(); // filtert + ruft UpdateKatalogCount() im UI-Thread
            });
        }
        catch (Exception ex)
        {
            await UiHost.DisplayAlertAsync("Laden fehlgeschlagen", ex.Message, "OK");

            // Leeren ebenfalls im UI-Thread
            RunOnUi(() =>
            {
                _katalogAll.Clear();
                _katalogView.Clear();
                // Keine direkte Zählung hier; wird von ApplyKatalogFilter() gesetzt
            });
        }
    }



    /// <summary>
    /// Rebuilds _katalogView from _katalogAll. The free search matches manufacturer or model, and
    /// the two field filters narrow further, all as case-insensitive substring tests combined with
    /// AND. Example: search "her" keeps an entry with Modell "Heros", and FltHersteller "ros" then
    /// also requires "ros" inside its manufacturer.
    /// </summary>
    private void ApplyKatalogFilter()
    {
        IEnumerable<SchutzKatalogReadDto> src = _katalogAll;

        var search = (SbKatalogSearch?.Text ?? "").Trim();
        var fh = (FltHersteller?.Text ?? "").Trim();
        var fm = (FltModell?.Text ?? "").Trim();

        if (!string.IsNullOrWhiteSpace(search))
        {
            var ql = search.ToLowerInvariant();
            src = src.Where(x =>
                (x.Hersteller ?? "").ToLowerInvariant().Contains(ql) ||
                (x.Modell ?? "").ToLowerInvariant().Contains(ql));
        }

        if (!string.IsNullOrWhiteSpace(fh))
        {
            var fl = fh.ToLowerInvariant();
            src = src.Where(x => (x.Hersteller ?? "").ToLowerInvariant().Contains(fl));
        }

        if (!string.IsNullOrWhiteSpace(fm))
        {
            var fl = fm.ToLowerInvariant();
            src = src.Where(x => (x.Modell ?? "").ToLowerInvariant().Contains(fl));
        }

        // The query is deferred, so it is enumerated only inside the UI-thread action and reads
        // _katalogAll as it is at that moment.
        src = src
            .OrderBy(i => i.Hersteller, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(i => i.Modell, StringComparer.CurrentCultureIgnoreCase);

        // In die ObservableCollection schreiben – im UI-Thread
        RunOnUi(() =>
        {
            _katalogView.Clear();
            foreach (var it in src)
                _katalogView.Add(it);

            // Zähler ebenfalls im UI-Thread
            UpdateKatalogCount();
        });
    }


    /// <summary>
    /// Shows the filtered count, not the total.
    /// </summary>
    private void UpdateKatalogCount()
    {
        if (LblKatalogCount != null)
            LblKatalogCount.Text = $"({_katalogView.Count} Items)";
    }

    private void KatalogFilter_Changed(object sender, EventArgs e) => ApplyKatalogFilter();

    /// <summary>
    /// Clears all three filter inputs before filtering once, so the result is the whole catalog.
    /// </summary>
    private void KatalogFilterReset_Clicked(object sender, EventArgs e)
    {
        SbKatalogSearch.Text = string.Empty;
        FltHersteller.Text = string.Empty;
        FltModell.Text = string.Empty;
        ApplyKatalogFilter();
    }

    /// <summary>
    /// Row menu button; the row's catalog entry comes from the button's BindingContext.
    /// </summary>
    private async void KatalogRowMenu_Clicked(object sender, EventArgs e)
    {
        if (sender is not Button b) return;
        if (b.BindingContext is not SchutzKatalogReadDto sel) return;

        try
        {
            await HandleKatalogRowActionAsync(sel);
        }
        catch (Exception ex)
        {
            await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Shows Bearbeiten/Löschen for a catalog entry. Errors from the store are not caught here but
    /// by the calling handler, which shows them.
    /// </summary>
    private async Task HandleKatalogRowActionAsync(SchutzKatalogReadDto sel)
    {
        var action = await UiHost.DisplayActionSheetAsync(
            $"{sel.Hersteller} • {sel.Modell}", "Schließen", null, "Bearbeiten", "Löschen");

        if (action == "Löschen")
        {
            var ok = await UiHost.DisplayAlertAsync("Löschen?", $"„{sel.Hersteller} / {sel.Modell}“ dauerhaft löschen?", "Ja", "Nein");
            if (!ok) return;

            // An id of 0 or less is rejected before calling the store.
            if (sel.KatalogId <= 0)
            {
                await UiHost.DisplayAlertAsync("Fehler", "Ungültige Katalog-ID (0). Bitte neu laden.", "OK");
                return;
            }

            await _storeSchutzKatalog.DeleteAsync(sel.KatalogId);

            // Removes the same instance from the master list; an entry no longer present is
            // skipped.
            var idx = _katalogAll.IndexOf(sel);
            if (idx >= 0) _katalogAll.RemoveAt(idx);

            ApplyKatalogFilter();
            // Manufacturer choices are reloaded since the deleted entry may have been the last of
            // its manufacturer.
            await LoadHerstellerAsync();
        }
        else if (action == "Bearbeiten")
        {
            OpenEditOverlay(sel);
        }
    }


    //__________________________
    //close buttons
    private void BtnOpenBestandOverlay_Clicked(object sender, EventArgs e)
        => BtnNeuAnlegen_Clicked(sender, e);

    private void BtnCloseEditX_Clicked(object sender, EventArgs e) => CloseEditOverlay();
    private void BtnCloseCreateX_Clicked(object sender, EventArgs e) => OverlayCreate.IsVisible = false;
    /// <summary>
    /// Reuses the regular close path, so closing via X also clears _editKatalogId.
    /// </summary>
    private void BtnCloseKatalogX_Clicked(object sender, EventArgs e) => BtnKatalogClose_Clicked(sender, e);
    private void BtnCloseRootX_Clicked(object sender, EventArgs e) => CloseOverlay();
    private void BtnCloseAssignX_Clicked(object sender, EventArgs e) => BtnAssignClose_Clicked(sender, e);
}
