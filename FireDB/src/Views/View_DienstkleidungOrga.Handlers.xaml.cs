/*
 * Handles the interactions of a view that manages pool stock by barcode and keeps a catalog of
 * manufacturers and models. In the create overlay, the three type pickers fill the size picker
 * through GetSizesFor, and BtnAnlegen_Clicked sends everything to _items.BatchCreateAsync. It
 * takes the barcode from _enteredBarcode, manufacturer and model from the cascading pickers, and
 * group and type from whichever type picker holds a selection. In edit mode it first deletes the
 * records described by _editOld. The quantity and defect handlers change or delete pool items for
 * _enteredBarcode and then reload the aggregation. Catalog changes update _katalogAll, rebuild
 * _katalogView through ApplyKatalogFilter and reload the manufacturer list so the create pickers
 * stay in step.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Models;
using FireDB.Models.AusruestungModels;
using System.Globalization;

namespace FireDB.Views
{
    public partial class View_DienstkleidungOrga : ContentView
    {
        /// <summary>
        /// Fills the create overlay from a selected aggregate row, and the order of steps matters.
        /// Manufacturers are loaded first so the manufacturer can be selected. Models are then
        /// loaded and awaited before the model is set, so PkModell already has its list. Group and
        /// type are set before the size step, because that step reads the size list the type
        /// selection produced.
        /// </summary>
        private async Task PrefillCreateOverlayFromAggregateAsync(FireDB.Models.PoolAggregateRowDto sel)
        {
            // 1) Hersteller-Liste laden (legt Hersteller & setzt Modelle passend)
            await LoadHerstellerAsync();

            // 2) Hersteller setzen -> triggert LoadModelleForSelectedHerstellerAsync
            var hs = (sel.hersteller ?? "").Trim();
            // Null values become empty strings, so the whitespace checks below simply skip missing
            // manufacturer or model data.
            var md = (sel.modell ?? "").Trim();

            if (!string.IsNullOrWhiteSpace(hs))
            {
                PkHersteller.SelectedItem = hs;
                await LoadModelleForSelectedHerstellerAsync();

                // A model is only applied when a manufacturer was set, because the model list
                // depends on that manufacturer.
                if (!string.IsNullOrWhiteSpace(md))
                    PkModell.SelectedItem = md;
            }

            // 3) Menge vorbelegen (aktuelle Anzahl, mindestens 1)
            TxtMengeAnlegen.Text = Math.Max(1, sel.anzahl).ToString(CultureInfo.InvariantCulture);

            // 4) Gruppe/Typ in das richtige Typ-Dropdown setzen (deine Create-UI ist zweigeteilt)
            var gr = (sel.gruppe ?? "").Trim().ToLowerInvariant();
            // Both values are trimmed and lowercased, so a row with group "Uniform " still matches
            // the "uniform" branch below.
            var ty = (sel.typ ?? "").Trim().ToLowerInvariant();

            // All three type pickers are cleared first. BtnAnlegen_Clicked takes the first picker
            // with a real selection, in the order uniform, service clothing, equipment, so a
            // leftover selection from an earlier use would override the prefilled type.
            PkUniform.SelectedIndex = -1;
            PkDienst.SelectedIndex = -1;
            PkAusruestung.SelectedIndex = -1;

            // Gruppe->Picker, Typ->Item mit Prefix
            if (gr == "dienstkleidung")
            {
                // The display text gets the same prefix the picker items carry. It is only
                // selected when DIENST_TYPES contains it; otherwise the picker stays cleared and
                // saving will ask for a type, unless edit mode supplies the old type.
                var wanted = "Dienst-" + ApiTypToDisplay(ty); // ty z.B. "jacke"
                if (DIENST_TYPES.Contains(wanted)) PkDienst.SelectedItem = wanted;
            }
            else if (gr == "uniform")
            {
                var wanted = "Uniform-" + ApiTypToDisplay(ty);
                if (UNIFORM_TYPES.Contains(wanted)) PkUniform.SelectedItem = wanted;
            }
            else if (gr == "ausruestung")
            {
                var wanted = "Ausrüstung-" + ApiTypToDisplay(ty);
                if (AUSRUeSTUNG_TYPES.Contains(wanted)) PkAusruestung.SelectedItem = wanted;
            }

            // 5) Größe vorbelegen (falls vorhanden + passend)
            // Die Größenliste ist durch Typ-Auswahl bereits generiert. Wenn sel.groesse passt, setzen:
            var sizes = PkGroesse.ItemsSource as IEnumerable<string>;
            // If no type matched, PkGroesse may still hold a list from an earlier selection or
            // none at all. The size is only chosen when the value exists in the current list, for
            // example "48" in the jacket sizes.
            if (sizes != null)
            {
                var ggr = (sel.groesse ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(ggr) && sizes.Contains(ggr))
                    PkGroesse.SelectedItem = ggr;
            }
        }

        /// <summary>
        /// Closing without saving also leaves edit mode and drops _editOld, so a later save cannot
        /// delete the previously edited records.
        /// </summary>
        private void BtnCloseCreateX_Clicked(object s, EventArgs e)
        {
            OverlayCreate.IsVisible = false;
            _isEditMode = false;
            _editOld = null;
        }

        /// <summary>
        /// Uses _enteredBarcode first and falls back to the search entry text. The trimmed value is
        /// written back because BtnAnlegen_Clicked reads only _enteredBarcode.
        /// </summary>
        private void BtnNeuAnlegen_Clicked(object sender, EventArgs e)
        {
            // Sicherheitsnetz: Aktuellen Barcode übernehmen
            var bc = (_enteredBarcode ?? EntBarcodeSearch?.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(bc))
            {
                // The alert is not awaited because this handler is synchronous; the method returns
                // at once without opening the overlay.
                _ = UiHost.DisplayAlertAsync("Hinweis", "Bitte zuerst einen Barcode eingeben.", "OK");
                return;
            }

            _enteredBarcode = bc;
            OpenCreateOverlay(editMode: false, oldContext: null);
        }

        private void CbPool_CheckedChanged(object s, CheckedChangedEventArgs e)
        {
            // Diese Seite arbeitet nur im Poolmodus -> Checkbox bleibt fix bei true und ist disabled.
            CbPool.IsChecked = true;
            CbPool.IsEnabled = false;
        }

        /// <summary>
        /// Builds a new size list per call from group and API type. Range(36, 16) gives "36" to
        /// "51" for shoes, and Range(6, 7) gives "6" to "12" for gloves. Jackets, trousers and
        /// shirts get even sizes 44 to 66. Unknown types and unknown groups get an empty list.
        /// Equipment always gets the single entry "—", so a size value is still preselected.
        /// </summary>
        private static List<string> GetSizesFor(string gruppe, string apiTyp)
        {
            // UI nutzt hier API-Typ (z. B. "schuhe", "hemd")
            switch (gruppe)
            {
                case "uniform":
                case "dienstkleidung":
                    switch (apiTyp)
                    {
                        case "schuhe": return Enumerable.Range(36, 16).Select(i => i.ToString()).ToList();
                        case "handschuhe": return Enumerable.Range(6, 7).Select(i => i.ToString()).ToList();
                        case "jacke":
                        case "hose":
                        case "hemd": return new List<string> { "44", "46", "48", "50", "52", "54", "56", "58", "60", "62", "64", "66" };
                        case "muetze": return new List<string> { "S", "M", "L", "XL" };
                        default: return new List<string>();
                    }
                case "ausruestung":
                    return new List<string> { "—" };
                default:
                    return new List<string>();
            }
        }

        /// <summary>
        /// Ignores no selection and the "---" placeholder. ParseSelection turns the item into
        /// group, display text and API type. The size list is replaced and its first entry
        /// preselected.
        /// </summary>
        private void PkUniform_SelectedIndexChanged(object s, EventArgs e)
        {
            if (PkUniform.SelectedItem is not string sel || sel == "---") return;

            ResetOtherPickers(PkUniform);

            var (gruppe, display, apiTyp) = ParseSelection(sel, "Uniform-", MapUniform, "uniform");
            TxtSelTyp.Text = $"{gruppe} • {display}";

            var sizes = GetSizesFor(gruppe, apiTyp);
            PkGroesse.ItemsSource = sizes;
            // FirstOrDefault yields null for an empty size list, which clears the size selection.
            PkGroesse.SelectedItem = sizes.FirstOrDefault();
        }

        /// <summary>
        /// Unlike the other two pickers, this one resolves the type inline. It strips "Dienst-",
        /// looks the rest up in MapDienst, falls back to the lowercased display text and fixes the
        /// group to "dienstkleidung". BtnAnlegen_Clicked repeats the same logic, so the two places
        /// must stay in step.
        /// </summary>
        private void PkDienst_SelectedIndexChanged(object s, EventArgs e)
        {
            if (PkDienst.SelectedItem is not string sel || sel == "---") return;

            ResetOtherPickers(PkDienst);

            var raw = StripPrefix(sel, "Dienst-"); // Display in UI
            string apiTyp;
            if (MapDienst.TryGetValue(raw, out var t)) apiTyp = t;
            else apiTyp = raw.ToLowerInvariant();

            TxtSelTyp.Text = $"dienstkleidung • {raw}";

            var sizes = GetSizesFor("dienstkleidung", apiTyp);
            PkGroesse.ItemsSource = sizes;
            PkGroesse.SelectedItem = sizes.FirstOrDefault();
        }

        /// <summary>
        /// Works like the uniform handler with the equipment prefix and map; for the "ausruestung"
        /// group GetSizesFor only offers "—".
        /// </summary>
        private void PkAusruestung_SelectedIndexChanged(object s, EventArgs e)
        {
            if (PkAusruestung.SelectedItem is not string sel || sel == "---") return;

            ResetOtherPickers(PkAusruestung);

            var (gruppe, display, apiTyp) = ParseSelection(sel, "Ausrüstung-", MapAusruestung, "ausruestung");
            TxtSelTyp.Text = $"{gruppe} • {display}";

            var sizes = GetSizesFor(gruppe, apiTyp);
            PkGroesse.ItemsSource = sizes;
            PkGroesse.SelectedItem = sizes.FirstOrDefault();
        }

        /// <summary>
        /// Validates in the order barcode, manufacturer, model, type. Each failure shows an alert
        /// and returns before any server call.
        /// </summary>
        private async void BtnAnlegen_Clicked(object sender, EventArgs e)
        {
            var barcode = (_enteredBarcode ?? "").Trim();
            if (string.IsNullOrWhiteSpace(barcode))
            {
                await UiHost.DisplayAlertAsync("Hinweis", "Kein Barcode vorhanden.", "OK");
                return;
            }

            // The `as string` cast yields null when nothing is selected, so the whitespace checks
            // catch both a missing and a blank selection.
            var hersteller = (PkHersteller.SelectedItem as string)?.Trim();
            var modell = (PkModell.SelectedItem as string)?.Trim();
            if (string.IsNullOrWhiteSpace(hersteller))
            {
                await UiHost.DisplayAlertAsync("Hinweis", "Bitte Hersteller auswählen (Pflichtfeld).", "OK");
                return;
            }
            if (string.IsNullOrWhiteSpace(modell))
            {
                await UiHost.DisplayAlertAsync("Hinweis", "Bitte Modell auswählen (Pflichtfeld).", "OK");
                return;
            }

            // Gruppe bestimmen
            string? gruppe = null;
            string? apiTyp = null;

            // The first picker with a real selection wins, checked in the order uniform, service
            // clothing, equipment.
            if (PkUniform.SelectedItem is string selU && selU != "---")
            {
                var r = ParseSelection(selU, "Uniform-", MapUniform, "uniform");
                gruppe = r.gruppe;
                apiTyp = r.apiTyp;
            }
            else if (PkDienst.SelectedItem is string selD && selD != "---")
            {
                var raw = StripPrefix(selD, "Dienst-");
                apiTyp = MapDienst.TryGetValue(raw, out var t) ? t : raw.ToLowerInvariant();
                gruppe = "dienstkleidung";
            }
            else if (PkAusruestung.SelectedItem is string selA && selA != "---")
            {
                var r = ParseSelection(selA, "Ausrüstung-", MapAusruestung, "ausruestung");
                gruppe = r.gruppe;
                apiTyp = r.apiTyp;
            }
            // Only in edit mode does a missing type selection fall back to the old group and type
            // from _editOld, so an item can be saved without choosing its type again.
            if (_isEditMode)
            {
                // falls der User den Typ gar nicht geändert hat, nimm alten Typ als Default
                if (string.IsNullOrWhiteSpace(gruppe) || string.IsNullOrWhiteSpace(apiTyp))
                {
                    if (_editOld != null)
                    {
                        gruppe = _editOld.gruppe;
                        apiTyp = _editOld.typ;
                    }
                }
            }


            if (string.IsNullOrWhiteSpace(gruppe) || string.IsNullOrWhiteSpace(apiTyp))
            {
                await UiHost.DisplayAlertAsync("Hinweis", "Bitte einen Typ auswählen.", "OK");
                return;
            }

            // TryParse writes 0 on failure, so "" or "abc" becomes 0 and then 1. "-3" also becomes
            // 1, and "5" stays 5.
            int count = 1;
            int.TryParse((TxtMengeAnlegen.Text ?? "").Trim(), out count);
            if (count < 1) count = 1;

            // The size can be null when nothing is selected. The year comes from the procurement
            // date picker, every created item starts in the pool, and count items share the one
            // barcode.
            var body = new BatchCreateBody
            {
                gruppe = gruppe!,
                typ = apiTyp!,
                hersteller = hersteller,
                modell = modell,
                groesse = PkGroesse.SelectedItem as string,
                beschaffungsjahr = DpBeschaffung.Date!.Value.Year,
                barcode = barcode,
                count = count,
                initial_location = new Dictionary<string, string> { ["type"] = "pool" }
            };

            // Edit mode works as a replace: it deletes the pool records matching every old
            // attribute including the barcode, then creates the new set. Edit state is only
            // cleared after both calls return. If an exception occurs, the overlay stays open with
            // edit state kept.
            try
            {
                // ✅ EDIT: Attribute ersetzen (Replace)
                if (_isEditMode && _editOld != null)
                {
                    // 1) alten Bestand mit ALTEM Schlüssel löschen (inkl. barcode, damit der alte Datensatz weg ist)
                    var deleted = await _items.DeleteItemsAsync(
                        location: "pool",
                        gruppe: _editOld.gruppe,
                        typ: _editOld.typ,
                        hersteller: _editOld.hersteller,
                        modell: _editOld.modell,
                        groesse: _editOld.groesse,
                        barcode: _editOld.barcode
                    );

                    // 2) neu anlegen mit NEUEN Daten
                    var createdIds = await _items.BatchCreateAsync(body);

                    // Reports the count returned by the delete call and the number of ids returned
                    // by the create call.
                    await UiHost.DisplayAlertAsync(
                        "Gespeichert",
                        $"Alt gelöscht: {deleted}\nNeu angelegt: {createdIds.Count}",
                        "OK"
                    );

                    _isEditMode = false;
                    _editOld = null;
                }
                else
                {
                    // Normales Anlegen
                    var created = await _items.BatchCreateAsync(body);
                    await UiHost.DisplayAlertAsync("Erfolg", $"Angelegt: {created.Count} Stück", "OK");
                }

                // Create-Overlay schließen
                OverlayCreate.IsVisible = false;
                // Both overlays are hidden before the aggregation reload, so the view returns to
                // the overview.
                OverlayRoot.IsVisible = false;


                // Root: Übersicht neu laden
                await ReloadAggregationAsync();
            }
catch (Exception ex)
{
    // Any exception from delete, create or reload is shown only as its message.
    await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
}

        }

        /// <summary>
        /// Moves the pool quantity for the current barcode toward the target in TxtMenge. It
        /// fetches all items with the barcode and counts those whose placement location type is
        /// "pool", ignoring case; items without placement are not counted. Example: with 5 in the
        /// pool, a target of 3 deletes two items and a target of 7 creates two.
        /// </summary>
        private async void BtnMengeAendern_Clicked(object sender, EventArgs e)
        {
            try
            {
                var code = (_enteredBarcode ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(code))
                {
                    await UiHost.DisplayAlertAsync("Hinweis", "Kein Barcode gesetzt.", "OK");
                    return;
                }

                // Rejects text that is not a number, and negative values. A target of 0 is allowed
                // and removes every pool item.
                if (!int.TryParse(TxtMenge.Text?.Trim(), out var desired) || desired < 0)
                {
                    await UiHost.DisplayAlertAsync("Hinweis", "Bitte eine gültige Zielmenge (>= 0) eingeben.", "OK");
                    return;
                }

                // Aktuelle Pool-Items zu diesem Barcode holen
                var items = await _items.GetItemsAsync(barcode: code) ?? new List<FireDB.Models.ItemDto>();
                var poolItems = items.Where(i =>
                    string.Equals(i.placement?.location_type, "pool", StringComparison.OrdinalIgnoreCase)
                ).ToList();

                var current = poolItems.Count;

                if (desired == current)
                {
                    await UiHost.DisplayAlertAsync("Info", "Zielmenge entspricht bereits der aktuellen Poolmenge.", "OK");
                    return;
                }

                // The template is the first item with this barcode, pool or not. If there are
                // none, a minimal item with group "dienstkleidung" and the lowercased LblTyp text
                // as type is used.
                if (desired > current)
                {
                    // fehlende anlegen
                    var template = items.FirstOrDefault() ?? new FireDB.Models.ItemDto
                    {
                        gruppe = "dienstkleidung",
                        typ = LblTyp.Text?.Trim().ToLowerInvariant() ?? string.Empty
                    };

                    var diff = desired - current;

                    // Each field comes from the template, with the visible labels or the size
                    // entry as fallback for null values. The procurement year is the current year.
                    var body = new FireDB.Models.BatchCreateBody
                    {
                        gruppe = template.gruppe ?? "dienstkleidung",
                        typ = template.typ ?? string.Empty,
                        hersteller = template.hersteller ?? LblHerstellerfix.Text?.Trim() ?? string.Empty,
                        modell = template.modell ?? LblModellfix.Text?.Trim() ?? string.Empty,
                        groesse = template.groesse ?? TxtGroesse.Text?.Trim() ?? string.Empty,
                        beschaffungsjahr = DateTime.Today.Year,
                        barcode = code,
                        count = diff,
                        initial_location = new Dictionary<string, string> { ["type"] = "pool" }
                    };

                    var created = await _items.BatchCreateAsync(body);
                    await UiHost.DisplayAlertAsync("Erfolg", $"Hinzugefügt: {created.Count} Stück", "OK");
                }
                else
                {
                    // überschüssige löschen (Reihenfolge wie zurückgegeben)
                    var removeCount = current - desired;

                    // Removes the first removeCount pool items in the order the server returned
                    // them. Only deletions that return true are counted, so a failed deletion just
                    // lowers the reported number.
                    var victims = poolItems.Take(removeCount).ToList();
                    var deleted = 0;
                    foreach (var v in victims)
                    {
                        if (await _items.DeleteItemAsync(v.item_id.ToString()))
                            deleted++;
                    }

                    await UiHost.DisplayAlertAsync("Erfolg", $"Entfernt: {deleted} Stück", "OK");
                }

                // Reloads the aggregation and then refills the root overlay for the same barcode,
                // so the shown count matches the new stock.
                await ReloadAggregationAsync();
                await FillRootOverlayByBarcodeAsync(code);
            }
            catch (Exception ex)
            {
                await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
            }
        }

        private async void BtnWaesche_Clicked(object sender, EventArgs e)
        {
            await UiHost.DisplayAlertAsync("Info", "Wäsche-Workflow folgt.", "OK");
        }

        private async void BtnReparatur_Clicked(object sender, EventArgs e)
        {
            await UiHost.DisplayAlertAsync("Info", "Reparatur-Workflow folgt.", "OK");
        }

        /// <summary>
        /// Only switches the detail host to the defect page; deletion happens in
        /// BtnDefektConfirm_Clicked.
        /// </summary>
        private void BtnDefekt_Clicked(object sender, EventArgs e)
        {
            // Seite im RootDetailHost wechseln
            ShowRootPage("defekt");
        }

        /// <summary>
        /// Asks before deleting all entries with the current barcode through DeleteByBarcodeAsync.
        /// A returned count of 0 is reported as nothing found.
        /// </summary>
        private async void BtnDefektConfirm_Clicked(object sender, EventArgs e)
        {
            try
            {
                var code = (_enteredBarcode ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(code))
                {
                    await UiHost.DisplayAlertAsync("Hinweis", "Kein Barcode gesetzt.", "OK");
                    return;
                }

                var sure = await UiHost.DisplayAlertAsync(
                    "Löschen?",
                    $"Alle Einträge mit Barcode „{code}“ dauerhaft löschen?",
                    "Ja",
                    "Nein");

                if (!sure) return;

                var deleted = await _items.DeleteByBarcodeAsync(code);

                await UiHost.DisplayAlertAsync(
                    "Ergebnis",
                    deleted > 0
                        ? $"Gelöscht: {deleted} Eintrag(e) mit Barcode „{code}“."
                        : $"Keine Einträge mit Barcode „{code}“ gefunden.",
                    "OK");

                // Root: Übersicht neu laden (und zurück zur Übersichtsseite)
                await ReloadAggregationAsync();
                // After reloading, the root overlay is hidden and reset to the overview page, so
                // the next opening does not start on the defect page.
                OverlayRoot.IsVisible = false;
                ShowRootPage("overview");
            }
            catch (Exception ex)
            {
                await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
            }
        }

        /// <summary>
        /// Fills the manufacturer picker from the catalog store, using an empty list when the
        /// result is null. The model picker is reset and disabled because models depend on a chosen
        /// manufacturer, so callers must select a manufacturer and load models afterwards. Errors
        /// are swallowed and only disable the model picker.
        /// </summary>
        private async Task LoadHerstellerAsync()
        {
            try
            {
                var liste = (await _storeKatalog.GetHerstellerAsync())?.ToList() ?? new List<string>();
                PkHersteller.ItemsSource = liste;

                PkModell.ItemsSource = new List<string>();
                PkModell.SelectedItem = null;
                PkModell.IsEnabled = false;
            }
            catch { PkModell.IsEnabled = false; }   // kein Toast/Alert
        }

        private void PkHersteller_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Not awaited; LoadModelleForSelectedHerstellerAsync catches its own errors.
            _ = LoadModelleForSelectedHerstellerAsync();
        }

        /// <summary>
        /// With no manufacturer selected, the model picker is emptied and disabled. Otherwise the
        /// first model is preselected and the picker is enabled only if the list is not empty. A
        /// failed load is treated like an empty list.
        /// </summary>
        private async Task LoadModelleForSelectedHerstellerAsync()
        {
            try
            {
                var hs = PkHersteller.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(hs))
                {
                    PkModell.ItemsSource = new List<string>();
                    PkModell.SelectedItem = null;
                    PkModell.IsEnabled = false;
                    return;
                }

                var liste = (await _storeKatalog.GetModelleAsync(hs))?.ToList() ?? new List<string>();
                PkModell.ItemsSource = liste;
                PkModell.SelectedItem = liste.Count > 0 ? liste[0] : null;
                PkModell.IsEnabled = liste.Count > 0;
            }
            catch
            {
                PkModell.ItemsSource = new List<string>();
                PkModell.SelectedItem = null;
                PkModell.IsEnabled = false;
            }
        }

        /// <summary>
        /// Fetches the whole catalog and rebuilds _katalogAll sorted by manufacturer, then model,
        /// with case-insensitive current-culture order. The filter is applied in the same RunOnUi
        /// callback, so the view is built from the fresh source. On error both collections are
        /// cleared after the alert.
        /// </summary>
        private async Task ReloadKatalogAsync()
        {
            try
            {
                var all = await _storeKatalog.GetAllAsync();
                RunOnUi(() =>
                {
                    _katalogAll.Clear();
                    foreach (var k in all.OrderBy(i => i.Hersteller, StringComparer.CurrentCultureIgnoreCase)
                                         .ThenBy(i => i.Modell, StringComparer.CurrentCultureIgnoreCase))
                    {
                        _katalogAll.Add(new KatalogRow(k.KatalogId, k.Hersteller, k.Modell, k.Typ));
                    }
                    ApplyKatalogFilter();
                });
            }
            catch (Exception ex)
            {
                await UiHost.DisplayAlertAsync("Laden fehlgeschlagen", ex.Message, "OK");
                RunOnUi(() => { _katalogAll.Clear(); _katalogView.Clear(); });
            }
        }


        /// <summary>
        /// Combines three substring filters with AND, each comparing invariant lowercase text. The
        /// search text may match manufacturer, model or type, while the other two filters check
        /// only their own field. Example: search "jack" and manufacturer filter "ab" keep rows
        /// whose manufacturer contains "ab" and whose manufacturer, model or type contains "jack".
        /// </summary>
        private void ApplyKatalogFilter()
        {
            IEnumerable<KatalogRow> src = _katalogAll;

            var q = (SbKatalogSearch?.Text ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(q))
            {
                var ql = q.ToLowerInvariant();
                src = src.Where(x =>
                    (x.Hersteller ?? "").ToLowerInvariant().Contains(ql) ||
                    (x.Modell ?? "").ToLowerInvariant().Contains(ql) ||
                    (x.Typ ?? "").ToLowerInvariant().Contains(ql));
            }

            var h = (FltHersteller?.Text ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(h))
            {
                var hl = h.ToLowerInvariant();
                src = src.Where(x => (x.Hersteller ?? "").ToLowerInvariant().Contains(hl));
            }

            var m = (FltModell?.Text ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(m))
            {
                var ml = m.ToLowerInvariant();
                src = src.Where(x => (x.Modell ?? "").ToLowerInvariant().Contains(ml));
            }

            // The rows are sorted again because rows added locally go to the end of _katalogAll.
            // The query runs when the RunOnUi callback enumerates it.
            src = src.OrderBy(i => i.Hersteller, StringComparer.CurrentCultureIgnoreCase)
                     .ThenBy(i => i.Modell, StringComparer.CurrentCultureIgnoreCase);

            RunOnUi(() =>
            {
                _katalogView.Clear();
                foreach (var row in src) _katalogView.Add(row);
                LblKatalogCount.Text = $"({_katalogView.Count} Items)";
            });
        }

        /// <summary>
        /// Two overloads let the same filter serve events with plain EventArgs and with
        /// TextChangedEventArgs.
        /// </summary>
        private void KatalogFilter_Changed(object sender, EventArgs e) => ApplyKatalogFilter();
        private void KatalogFilter_Changed(object sender, TextChangedEventArgs e) => ApplyKatalogFilter();

        /// <summary>
        /// Setting SelectedItem to null raises this event again with an empty selection, which the
        /// type check returns from. This lets the same row be tapped again.
        /// </summary>
        private async void CvKatalog_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.CurrentSelection?.FirstOrDefault() is not KatalogRow sel) return;

            // Auswahl sofort löschen, damit erneutes Tippen geht
            CvKatalog.SelectedItem = null;

            var action = await UiHost.DisplayActionSheetAsync(
                $"{sel.Hersteller} • {sel.Modell}",
                "Schließen", null, "Bearbeiten", "Löschen");

            // Local data only changes after the store delete succeeds. The row is removed from
            // _katalogAll by reference, the view is refiltered and the manufacturer list reloaded
            // without waiting.
            if (action == "Löschen")
            {
                if (!await UiHost.DisplayAlertAsync("Löschen?", $"„{sel.Hersteller} / {sel.Modell}“ dauerhaft löschen?", "Ja", "Nein"))
                    return;

                try
                {
                    await _storeKatalog.DeleteAsync(sel.KatalogId);
                }
                catch (Exception ex)
                {
                    await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
                    return;
                }

                // Quelle bereinigen & Filter neu anwenden
                var idx = _katalogAll.IndexOf(sel);
                if (idx >= 0) _katalogAll.RemoveAt(idx);
                ApplyKatalogFilter();
                _ = LoadHerstellerAsync();
            }
            else if (action == "Bearbeiten")
            {
                // Fills the edit overlay and stores the id in _editKatalogId, which
                // BtnEditSave_Clicked reads.
                EntEditHersteller.Text = sel.Hersteller;
                EntEditModell.Text = sel.Modell;
                _editKatalogId = sel.KatalogId;

                OverlayEdit.IsVisible = true;
                EntEditHersteller.Focus();
            }
        }

        /// <summary>
        /// Opens the catalog create overlay with empty fields and no edit id, and preselects the
        /// first type when the type list has entries.
        /// </summary>
        private void BtnOpenKatalogOverlay_Clicked(object s, EventArgs e)
        {
            EntHersteller.Text = "";
            EntModell.Text = "";
            _editKatalogId = null;

            // Default Typ: erster Eintrag (falls vorhanden)
            var list = PkKatalogTyp.ItemsSource;
            if (list != null && list.Count > 0)
                PkKatalogTyp.SelectedItem = list[0];

            OverlayKatalog.IsVisible = true;

        }

        private void BtnCloseKatalogX_Clicked(object s, EventArgs e)
        {
            _editKatalogId = null;
            OverlayKatalog.IsVisible = false;
        }

        /// <summary>
        /// Requires manufacturer, model and type. The returned row is added locally only when it is
        /// not null. The create pickers are then reloaded and set to the new manufacturer and
        /// model, so the create overlay can use them at once. On an exception the overlay stays
        /// open.
        /// </summary>
        private async void BtnKatalogAnlegen_Clicked(object s, EventArgs e)
        {
            var hersteller = (EntHersteller.Text ?? "").Trim();
            var modell = (EntModell.Text ?? "").Trim();
            var typ = PkKatalogTyp.SelectedItem as string;

            if (string.IsNullOrWhiteSpace(hersteller) || string.IsNullOrWhiteSpace(modell))
            {
                await UiHost.DisplayAlertAsync("Hinweis", "Bitte Hersteller und Modell ausfüllen.", "OK");
                return;
            }
            if (string.IsNullOrWhiteSpace(typ))
            {
                await UiHost.DisplayAlertAsync("Hinweis", "Bitte einen Typ auswählen.", "OK");
                return;
            }

            try
            {
                // Anlegen (typ inkl.)
                var created = await _storeKatalog.CreateAsync(new AusruestungKatalogCreateDto
                {
                    Hersteller = hersteller,
                    Modell = modell,
                    Typ = typ
                });

                // lokale Liste bei Erfolg erweitern
                if (created is not null)
                    _katalogAll.Add(new KatalogRow(created.KatalogId, created.Hersteller, created.Modell, created.Typ));

                ApplyKatalogFilter();
                await LoadHerstellerAsync();
                PkHersteller.SelectedItem = hersteller;
                await LoadModelleForSelectedHerstellerAsync();
                PkModell.SelectedItem = modell;

                OverlayKatalog.IsVisible = false;
            }
            catch (Exception ex)
            {
                await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
            }
        }
        private void BtnEditCancel_Clicked(object s, EventArgs e) => CloseEditOverlay();

        /// <summary>
        /// With no edit id the overlay just closes. The type cannot be edited here; it comes from
        /// the local row, or "—" if that row is missing. The local row is updated in place,
        /// preferring returned values over the entered ones, and the refilter then shows and
        /// re-sorts it.
        /// </summary>
        private async void BtnEditSave_Clicked(object s, EventArgs e)
        {
            try
            {
                if (_editKatalogId is not int id) { CloseEditOverlay(); return; }

                var neuerHersteller = (EntEditHersteller.Text ?? "").Trim();
                var neuesModell = (EntEditModell.Text ?? "").Trim();

                if (string.IsNullOrWhiteSpace(neuerHersteller) || string.IsNullOrWhiteSpace(neuesModell))
                {
                    await UiHost.DisplayAlertAsync("Hinweis", "Bitte Hersteller und Modell ausfüllen.", "OK");
                    return;
                }

                // Typ im lokalen Datensatz ermitteln (fallback "—")
                var existing = _katalogAll.FirstOrDefault(x => x.KatalogId == id);
                var typ = existing?.Typ ?? "—";

                // Update mit allen Feldern
                var updated = await _storeKatalog.UpdateAsync(id, new FireDB.Models.AusruestungModels.AusruestungKatalogCreateDto
                {
                    Hersteller = neuerHersteller,
                    Modell = neuesModell,
                    Typ = typ
                });

                // Lokale Liste anpassen
                if (existing is not null && updated is not null)
                {
                    // Falls der Stored-DTO null-able ist, fallbacke auf die eingegebenen Werte / die bestehende Typ-Information
                    existing.Hersteller = updated.Hersteller ?? neuerHersteller;
                    existing.Modell = updated.Modell ?? neuesModell;
                    existing.Typ = updated.Typ ?? typ;
                }

                ApplyKatalogFilter();
                await LoadHerstellerAsync();
                CloseEditOverlay();
            }
            catch (Exception ex)
            {
                await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
            }
        }


        /// <summary>
        /// Clearing the id means a later save without choosing a row only closes the overlay.
        /// </summary>
        private void CloseEditOverlay()
        {
            OverlayEdit.IsVisible = false;
            _editKatalogId = null;
        }
    }
}
