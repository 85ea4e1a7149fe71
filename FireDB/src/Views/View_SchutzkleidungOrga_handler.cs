/*
 * Code-behind for a view that manages protective clothing: it filters and sorts a stock list,
 * looks up a typed barcode, and opens an overlay that either shows the existing item or offers a
 * create form. The overlay's actions then assign, pool, delete or create the item through one of
 * six per-type stores, chosen by a string type key. OpenOverlayAsync sets the shared fields
 * _enteredBarcode, _foundItem and _foundApiTyp, which the assign, pool, defect and create handlers
 * read, so a scan must come before any of them does anything. A separate overlay edits catalog
 * entries and then reloads the manufacturer and model pickers. After a successful create, delete
 * or pool change, the stock list is reloaded.
 */
using FireDB.Models.SchutzkleidungModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace FireDB.Views
{
    public partial class View_SchutzkleidungOrga : ContentView
    {
        #region Filter Logik

        /// <summary>
        /// Rebuilds the visible stock list from _bestandAll by combining the search box and both
        /// column filters with AND, each as a case-insensitive substring match. For example, the
        /// search "ja" keeps rows whose Typ or Modell contains "ja", and a Typ filter of "hose"
        /// then narrows that set further.
        /// </summary>
        private void ApplyBestandFilter()
        {
            // src stays a deferred query, so nothing is enumerated until the UI action below runs
            // and reads _bestandAll at that moment.
            IEnumerable<BestandRow> src = _bestandAll;

            // Null controls or null text become empty strings, and empty or whitespace filters are
            // skipped entirely.
            var s = (SbBestandSearch?.Text ?? string.Empty).Trim();
            var typFilter = (FltBestandTyp?.Text ?? string.Empty).Trim();
            var modellFilter = (FltBestandModell?.Text ?? string.Empty).Trim();

            if (!string.IsNullOrWhiteSpace(s))
            {
                // Both sides are lowered with the invariant culture, so a null Typ or Modell
                // matches only an empty query, and an empty query is skipped anyway.
                var ql = s.ToLowerInvariant();
                src = src.Where(x =>
                    (x.Typ ?? string.Empty).ToLowerInvariant().Contains(ql) ||
                    (x.Modell ?? string.Empty).ToLowerInvariant().Contains(ql)
                );
            }
            if (!string.IsNullOrWhiteSpace(typFilter))
            {
                var fl = typFilter.ToLowerInvariant();
                src = src.Where(x => (x.Typ ?? string.Empty).ToLowerInvariant().Contains(fl));
            }
            if (!string.IsNullOrWhiteSpace(modellFilter))
            {
                var fl = modellFilter.ToLowerInvariant();
                src = src.Where(x => (x.Modell ?? string.Empty).ToLowerInvariant().Contains(fl));
            }

            // Sorts by Typ, then Modell, then Groesse, ignoring case in the current culture. The
            // comparer accepts null keys and puts them before non-null ones.
            src = src
                .OrderBy(i => i.Typ, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(i => i.Modell, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(i => i.Groesse, StringComparer.CurrentCultureIgnoreCase);

            // The collection is cleared and refilled in place instead of being replaced, so
            // anything bound to it keeps the same object. The work runs on the main thread
            // whichever thread calls this.
            RunOnUi(() =>
            {
                _bestandView.Clear();
                foreach (var r in src) _bestandView.Add(r);
                UpdateBestandCount();
            });
        }

        /// <summary>
        /// Shows the count of the filtered view rather than of _bestandAll, and does nothing while
        /// the label is null.
        /// </summary>
        private void UpdateBestandCount()
        {
            if (LblBestandCount is not null)
                LblBestandCount.Text = $"({_bestandView.Count} Items)";
        }

        #endregion

        #region Hersteller/Modelle Pickers

        /// <summary>
        /// Fills the manufacturer picker from the catalog store, using an empty list when the store
        /// returns null. No manufacturer is chosen after a reload, so the model picker is emptied
        /// and disabled until one is picked. On any exception, only the model picker is disabled
        /// and the manufacturer list keeps its previous items.
        /// </summary>
        private async Task LoadHerstellerAsync()
        {
            try
            {
                var herstellerList = (await _storeSchutzKatalog.GetHerstellerAsync())?.ToList() ?? new List<string>();
                PkHersteller.ItemsSource = herstellerList;
                PkModell.ItemsSource = new List<string>();
                PkModell.SelectedItem = null;
                PkModell.IsEnabled = false;
            }
            catch
            {
                PkModell.IsEnabled = false;
            }
        }

        /// <summary>
        /// Loads the models for the selected manufacturer and preselects the first one. For
        /// example, a manufacturer with three models gets the first model selected and the picker
        /// enabled, while one with zero models gets no selection and a disabled picker. No
        /// selection and any exception both lead to the same empty, disabled state.
        /// </summary>
        private async Task LoadModelleForSelectedHerstellerAsync()
        {
            try
            {
                var hersteller = PkHersteller.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(hersteller))
                {
                    PkModell.ItemsSource = new List<string>();
                    PkModell.SelectedItem = null;
                    PkModell.IsEnabled = false;
                    return;
                }

                var modelle = (await _storeSchutzKatalog.GetModelleAsync(hersteller))?.ToList() ?? new List<string>();
                PkModell.ItemsSource = modelle;
                PkModell.SelectedItem = modelle.Count > 0 ? modelle[0] : null;
                PkModell.IsEnabled = modelle.Count > 0;
            }
            catch
            {
                PkModell.ItemsSource = new List<string>();
                PkModell.SelectedItem = null;
                PkModell.IsEnabled = false;
            }
        }

        /// <summary>
        /// The task is discarded. The loader catches every exception itself, so no failure is left
        /// unobserved.
        /// </summary>
        private void PkHersteller_SelectedIndexChanged(object sender, EventArgs e)
            => _ = LoadModelleForSelectedHerstellerAsync();

        #endregion

        #region Barcode-Scan Logik

        /// <summary>
        /// Pressing Enter in the barcode entry and clicking the button both run the same lookup.
        /// </summary>
        private void BarcodeEntry_Completed(object sender, EventArgs e) => _ = OpenOverlayAsync();
        private void BtnBarcode_Clicked(object sender, EventArgs e) => _ = OpenOverlayAsync();

        /// <summary>
        /// Looks up the trimmed barcode and configures the overlay for one of two cases: existing
        /// item or unknown barcode. An empty entry shows a hint and leaves the shared state
        /// untouched.
        /// </summary>
        private async Task OpenOverlayAsync()
        {
            var code = (ScanBarcodeEntry.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                await UiHost.DisplayAlertAsync("Hinweis", "Bitte zuerst einen Barcode eingeben.", "OK");
                return;
            }

            // Kept for later use: the create handler sends it as the new item's barcode, and the
            // delete prompt quotes it.
            _enteredBarcode = code;
            LblBarcode.Text = code;

            // The lookup returns the item together with its API type key. Only when both are
            // present is the item treated as existing; an item without a type falls into the "not
            // present" branch.
            var (exists, apiTyp) = await TryFindExistingAsync(code);
            _foundItem = exists;
            _foundApiTyp = apiTyp;

            if (_foundItem is not null && !string.IsNullOrWhiteSpace(_foundApiTyp))
            {
                OverlayTitle.Text = "Schutzkleidung – bereits angelegt";

                // Shows the display name mapped from the API key, falling back to the raw key when
                // no mapping exists.
                LblTyp.Text = ApiToDisplay.TryGetValue(_foundApiTyp, out var disp) ? disp : _foundApiTyp;

                TxtGroesse.Text = _foundItem.groesse;
                LblZugewiesen.Text = GetZuweisungsText(_foundItem);
                LblHerstellerfix.Text = _foundItem.hersteller;
                LblModellfix.Text = _foundItem.modell;

                BtnWaesche.IsEnabled = true;
                // Moving to the pool is offered only when the item is not already there, which is
                // the same rule BtnPool_Clicked applies after a successful move.
                BtnPool.IsEnabled = !IsInPool(_foundItem);
                BtnReparatur.IsEnabled = true;
                BtnDefekt.IsEnabled = true;
                BtnNeuAnlegen.IsVisible = false;

                BtnZuweisen.IsEnabled = true;
            }
            else
            {
                // Clears every field so that data from a previous scan is not shown for an unknown
                // barcode. Item actions are disabled and only the create button is shown.
                OverlayTitle.Text = "Schutzkleidung – nicht vorhanden";
                LblTyp.Text = "";
                TxtGroesse.Text = "";
                LblZugewiesen.Text = "";
                LblHerstellerfix.Text = "";
                LblModellfix.Text = "";

                BtnWaesche.IsEnabled = false;
                BtnPool.IsEnabled = false;
                BtnReparatur.IsEnabled = false;
                BtnDefekt.IsEnabled = false;
                BtnNeuAnlegen.IsVisible = true;

                BtnZuweisen.IsEnabled = false;
            }

            // Resets the overlay to its overview page and hides the create overlay before showing
            // the root, so a page left open earlier does not reappear.
            ShowPage("overview");
            OverlayRoot.IsVisible = true;
            await Task.Delay(10);
            OverlayCard.TranslationY = 0;
        }

        #endregion

        #region Overlay / Navigation

        private void BtnCloseOverlay_Clicked(object sender, EventArgs e) => CloseOverlay();
        /// <summary>
        /// Only hides the overlay. The scanned item and its type stay set until the next scan.
        /// </summary>
        private void CloseOverlay() => OverlayRoot.IsVisible = false;

        #endregion

        #region Mitglied zuweisen (MAUI CollectionView + DataTemplate)

        /// <summary>
        /// Opens the member picker with all members sorted by last name, then first name. The
        /// search box is cleared so the list starts unfiltered.
        /// </summary>
        private void BtnZuweisen_Clicked(object sender, EventArgs e)
        {
            if (_foundItem is null) return;

            var sorted = _mitglieder
                .OrderBy(m => m.Nachname)
                .ThenBy(m => m.Vorname)
                .ToList();

            CvAssignMitglieder.ItemsSource = sorted;
            SbAssignSearch.Text = string.Empty;
            OverlayAssign.IsVisible = true;
        }

        /// <summary>
        /// Assigns the current item to the tapped member, or to the pool, through the store that
        /// matches the item's type key, then shows the result in the main overlay.
        /// </summary>
        private async void CvAssignMitglieder_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var sel = e.CurrentSelection?.FirstOrDefault() as MitgliedReadDtoEx;
                if (sel is null) return;

                if (_foundItem is null || string.IsNullOrEmpty(_foundApiTyp)) return;

                // A list entry with a blank MitgliedId stands for the pool and is sent as the
                // target "pool".
                var target = string.IsNullOrWhiteSpace(sel.MitgliedId) ? "pool" : sel.MitgliedId!;

                string? newMitgliedId = null;
                string? newVorname = null;
                string? newNachname = null;

                // Each branch calls the matching store and copies the member id and names from the
                // returned DTO. A type key outside these six makes no call and leaves all three
                // values null.
                switch (_foundApiTyp)
                {
                    case "helm":
                        {
                            var dto = await _storeHelm.AssignAsync(_foundItem.schutz_id, target);
                            if (dto is not null)
                            {
                                newMitgliedId = dto.mitglied_id;
                                newVorname = dto.mitgliedvorname;
                                newNachname = dto.mitgliednachname;
                            }
                            break;
                        }
                    case "jacke":
                        {
                            var dto = await _storeJacke.AssignAsync(_foundItem.schutz_id, target);
                            if (dto is not null)
                            {
                                newMitgliedId = dto.mitglied_id;
                                newVorname = dto.mitgliedvorname;
                                newNachname = dto.mitgliednachname;
                            }
                            break;
                        }
                    case "hose":
                        {
                            var dto = await _storeHose.AssignAsync(_foundItem.schutz_id, target);
                            if (dto is not null)
                            {
                                newMitgliedId = dto.mitglied_id;
                                newVorname = dto.mitgliedvorname;
                                newNachname = dto.mitgliednachname;
                            }
                            break;
                        }
                    case "handschuhe_pa":
                        {
                            var dto = await _storeHpa.AssignAsync(_foundItem.schutz_id, target);
                            if (dto is not null)
                            {
                                newMitgliedId = dto.mitglied_id;
                                newVorname = dto.mitgliedvorname;
                                newNachname = dto.mitgliednachname;
                            }
                            break;
                        }
                    case "handschuhe_th":
                        {
                            var dto = await _storeHth.AssignAsync(_foundItem.schutz_id, target);
                            if (dto is not null)
                            {
                                newMitgliedId = dto.mitglied_id;
                                newVorname = dto.mitgliedvorname;
                                newNachname = dto.mitgliednachname;
                            }
                            break;
                        }
                    case "stiefel":
                        {
                            var dto = await _storeStiefel.AssignAsync(_foundItem.schutz_id, target);
                            if (dto is not null)
                            {
                                newMitgliedId = dto.mitglied_id;
                                newVorname = dto.mitgliedvorname;
                                newNachname = dto.mitgliednachname;
                            }
                            break;
                        }
                }

                // The label shows "Pool" when the target was the pool or the returned id is blank.
                // Otherwise it shows the name, trimmed so that a missing first name leaves no
                // leading space: an empty first name with the last name "Muster" gives "Muster".
                if (newMitgliedId is not null || target == "pool")
                {
                    LblZugewiesen.Text = string.IsNullOrWhiteSpace(newMitgliedId)
                        ? "Pool"
                        : $"{newVorname} {newNachname}".Trim();
                }

                // Returns from the member list to the item overlay.
                OverlayAssign.IsVisible = false;
                OverlayRoot.IsVisible = true;
            }
            catch (HttpRequestException ex)
            {
                await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
            }
        }

        private void BtnAssignClose_Clicked(object sender, EventArgs e)
        {
            OverlayAssign.IsVisible = false;
        }

        /// <summary>
        /// Filters members by a case-insensitive substring of FullName. The guard skips filtering
        /// until the list has been filled with members at least once.
        /// </summary>
        private void SbAssignSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (CvAssignMitglieder.ItemsSource is not IEnumerable<MitgliedReadDtoEx>) return;

            var ql = (e.NewTextValue ?? "").Trim();
            // Always starts from the full _mitglieder list rather than the current items, so
            // deleting characters widens the result again.
            var src = _mitglieder.AsEnumerable();

            if (!string.IsNullOrWhiteSpace(ql))
            {
                src = src.Where(m => m.FullName.ToLowerInvariant().Contains(ql.ToLowerInvariant()));
            }

            CvAssignMitglieder.ItemsSource = src
                .OrderBy(m => m.Nachname)
                .ThenBy(m => m.Vorname)
                .ToList();
        }

        #endregion

        #region Page-Switch

        /// <summary>
        /// Known keys are "overview", "defekt" and "create". "create" hides both pages and shows
        /// the create overlay, and any other key hides all three.
        /// </summary>
        private void ShowPage(string key)
        {
            PageOverview.IsVisible = key == "overview";
            PageDefekt.IsVisible = key == "defekt";
            if (key == "create") OverlayCreate.IsVisible = true;
            else OverlayCreate.IsVisible = false;
        }

        #endregion

        #region Katalog bearbeiten (Dropdown)

        /// <summary>
        /// _editing records which catalog row the edit overlay belongs to; null means no edit is in
        /// progress.
        /// </summary>
        private void OpenEditOverlay(SchutzKatalogReadDto dto)
        {
            _editing = dto;
            EntEditHersteller.Text = dto.Hersteller;
            EntEditModell.Text = dto.Modell;
            OverlayEdit.IsVisible = true;
            EntEditHersteller.Focus();
        }

        /// <summary>
        /// Clearing _editing makes a later save with no row in progress just close the overlay.
        /// </summary>
        private void CloseEditOverlay()
        {
            OverlayEdit.IsVisible = false;
            _editing = null;
        }

        private void BtnEditCancel_Clicked(object sender, EventArgs e) => CloseEditOverlay();

        /// <summary>
        /// Saves the edited manufacturer and model, keeping the row's original Typ, then refreshes
        /// the local catalog row, the catalog filter and the pickers. On a validation hint or an
        /// error, the overlay stays open with its input.
        /// </summary>
        private async void BtnEditSave_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (_editing is null) { CloseEditOverlay(); return; }

                var neuHersteller = (EntEditHersteller.Text ?? "").Trim();
                var neuModell = (EntEditModell.Text ?? "").Trim();

                if (string.IsNullOrWhiteSpace(neuHersteller) || string.IsNullOrWhiteSpace(neuModell))
                {
                    await UiHost.DisplayAlertAsync("Hinweis", "Bitte Hersteller und Modell ausfüllen.", "OK");
                    return;
                }

                var upd = await _storeSchutzKatalog.UpdateAsync(_editing.KatalogId, new SchutzKatalogCreateDto
                {
                    Hersteller = neuHersteller,
                    Modell = neuModell,
                    Typ = _editing.Typ ?? string.Empty
                });

                // The matching row in _katalogAll is patched with the server's values, falling
                // back to the entered values for any null field. When the update returns null, the
                // row is left unchanged, but the filter and pickers are still refreshed.
                var row = _katalogAll.FirstOrDefault(x => x.KatalogId == _editing.KatalogId);
                if (row != null && upd != null)
                {
                    row.Hersteller = upd.Hersteller ?? neuHersteller;
                    row.Modell = upd.Modell ?? neuModell;
                    row.Typ = upd.Typ ?? _editing.Typ;
                }

                ApplyKatalogFilter();
                // The manufacturer list is reloaded because a renamed manufacturer changes its
                // entries. Models are reloaded only when the picker's current selection equals the
                // new name.
                await LoadHerstellerAsync();
                if ((PkHersteller.SelectedItem as string) == neuHersteller)
                {
                    await LoadModelleForSelectedHerstellerAsync();
                }

                CloseEditOverlay();
            }
            catch (Exception ex)
            {
                await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
            }
        }

        #endregion

        #region Neu anlegen

        /// <summary>
        /// Resets the create form: no type, no sizes, pool checked with the member picker disabled,
        /// no manufacturer or model, and today's date. The scanned barcode is kept in
        /// _enteredBarcode for BtnAnlegen_Clicked.
        /// </summary>
        private void BtnNeuAnlegen_Clicked(object sender, EventArgs e)
        {
            TxtSelTyp.Text = "";
            _selApiTyp = null;

            PkGroesse.ItemsSource = new List<string>();
            PkGroesse.SelectedItem = null;

            CbPool.IsChecked = true;
            PkMitglied.IsEnabled = false;
            PkMitglied.SelectedItem = null;

            // If this changes the manufacturer selection, the picker raises SelectedIndexChanged,
            // which reloads the models and, with no manufacturer chosen, empties and disables the
            // model picker.
            PkHersteller.SelectedItem = null;
            PkModell.SelectedItem = null;
            DpBeschaffung.Date = DateTime.Today;

            OverlayCreate.IsVisible = true;
        }

        #endregion

        #region Defekt & Löschen

        /// <summary>
        /// Switches to the defect page only when a scanned item and its type are known.
        /// </summary>
        private void BtnDefekt_Clicked(object sender, EventArgs e)
        {
            if (_foundItem is null || string.IsNullOrEmpty(_foundApiTyp)) return;
            ShowPage("defekt");
        }

        /// <summary>
        /// Deletes the scanned item after a confirmation dialog. A schutz_id that does not parse as
        /// an int ends the method silently before any dialog is shown.
        /// </summary>
        private async void BtnDefektConfirm_Clicked(object sender, EventArgs e)
        {
            if (_foundItem is null || string.IsNullOrEmpty(_foundApiTyp)) return;
            if (!int.TryParse(_foundItem.schutz_id, out var id)) return;

            var confirm = await UiHost.DisplayAlertAsync(
                "Löschen?",
                $"Eintrag {_enteredBarcode} ({_foundApiTyp}) dauerhaft löschen?",
                "Ja", "Nein");

            if (!confirm) return;

            try
            {
                // Picks the delete call by type key. An unknown key yields false, which the next
                // line turns into an exception, so it ends in the error alert.
                bool ok = _foundApiTyp switch
                {
                    "helm" => await _storeHelm.DeleteAsync(id.ToString()),
                    "jacke" => await _storeJacke.DeleteAsync(id.ToString()),
                    "hose" => await _storeHose.DeleteAsync(id.ToString()),
                    "handschuhe_pa" => await _storeHpa.DeleteAsync(id.ToString()),
                    "handschuhe_th" => await _storeHth.DeleteAsync(id.ToString()),
                    "stiefel" => await _storeStiefel.DeleteAsync(id.ToString()),
                    _ => false
                };

                if (!ok) throw new InvalidOperationException("Delete fehlgeschlagen.");

                await UiHost.DisplayAlertAsync("OK", "Eintrag gelöscht.", "OK");
                // After a successful delete, the overlay closes and the stock list is reloaded so
                // the removed item disappears.
                CloseOverlay();
                await ReloadBestandAsync();
            }
            catch (Exception ex)
            {
                await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
            }
        }

        private async void BtnWaesche_Clicked(object sender, EventArgs e)
        {
            await UiHost.DisplayAlertAsync("Später", "Wäsche-Workflow folgt.", "OK");
        }

        /// <summary>
        /// Moves the scanned item to the pool by calling the type's AssignAsync with the target
        /// "pool".
        /// </summary>
        private async void BtnPool_Clicked(object sender, EventArgs e)
        {
            if (_foundItem is null || string.IsNullOrWhiteSpace(_foundApiTyp)) return;

            try
            {
                // Typed as object so that the different DTO types share one null check. An unknown
                // type key leaves it null, and that shows the failure hint.
                object? dtoOk = null;
                switch (_foundApiTyp)
                {
                    case "helm": dtoOk = await _storeHelm.AssignAsync(_foundItem.schutz_id, "pool"); break;
                    case "jacke": dtoOk = await _storeJacke.AssignAsync(_foundItem.schutz_id, "pool"); break;
                    case "hose": dtoOk = await _storeHose.AssignAsync(_foundItem.schutz_id, "pool"); break;
                    case "handschuhe_pa": dtoOk = await _storeHpa.AssignAsync(_foundItem.schutz_id, "pool"); break;
                    case "handschuhe_th": dtoOk = await _storeHth.AssignAsync(_foundItem.schutz_id, "pool"); break;
                    case "stiefel": dtoOk = await _storeStiefel.AssignAsync(_foundItem.schutz_id, "pool"); break;
                }

                if (dtoOk is not null)
                {
                    LblZugewiesen.Text = "Pool";
                    // The button is disabled because the item is now in the pool, matching the
                    // IsInPool rule used when the overlay opens.
                    BtnPool.IsEnabled = false;
                    await ReloadBestandAsync();
                }
                else
                {
                    await UiHost.DisplayAlertAsync("Hinweis", "Zuweisung in den Pool fehlgeschlagen.", "OK");
                }
            }
            catch (Exception ex)
            {
                await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
            }
        }

        private async void BtnReparatur_Clicked(object sender, EventArgs e)
            => await UiHost.DisplayAlertAsync("Später", "Reparatur-Workflow folgt.", "OK");

        #endregion

        #region Schutzkleidung-Typ wählen (Icon-Buttons) & Speichern

        /// <summary>
        /// The tapped icon's CommandParameter carries the API type key. That key is stored for
        /// saving, shown under its display name, and used to load the matching size list.
        /// </summary>
        private void Type_Clicked(object sender, EventArgs e)
        {
            if (sender is ImageButton ib && ib.CommandParameter is string api)
            {
                _selApiTyp = api;
                TxtSelTyp.Text = ApiToDisplay.TryGetValue(api, out var disp) ? disp : api;

                var group = GetGroessenFor(api);
                PkGroesse.ItemsSource = group;

                // The first size is preselected. A null or empty list leaves the selection unset.
                if (group is not null && group.Count > 0)
                {
                    PkGroesse.SelectedItem = group[0];
                }
            }
        }

        /// <summary>
        /// Checking "pool" disables and clears the member picker; unchecking it enables the picker
        /// again.
        /// </summary>
        private void CbPool_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            PkMitglied.IsEnabled = !e.Value;
            if (e.Value) PkMitglied.SelectedItem = null;
        }

        /// <summary>
        /// Validation runs in order: barcode, type, manufacturer and model, then member when pool
        /// is unchecked. The first missing value stops the method with a hint.
        /// </summary>
        private async void BtnAnlegen_Clicked(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_enteredBarcode))
            {
                await UiHost.DisplayAlertAsync("Hinweis", "Kein Barcode vorhanden.", "OK");
                return;
            }
            if (string.IsNullOrWhiteSpace(_selApiTyp))
            {
                await UiHost.DisplayAlertAsync("Hinweis", "Bitte einen Typ wählen.", "OK");
                return;
            }

            // Size is taken as picked and is not checked here, so it is null when the picker has
            // no selection.
            var groesse = PkGroesse.SelectedItem as string;
            var hersteller = PkHersteller.SelectedItem as string;
            var modell = PkModell.SelectedItem as string;
            // Only the year of the procurement date is sent, falling back to today when the date
            // is null: a date of 14 May 2023 becomes 2023.
            int year = (DpBeschaffung.Date ?? DateTime.Today).Year;

            if (string.IsNullOrWhiteSpace(hersteller) || string.IsNullOrWhiteSpace(modell))
            {
                await UiHost.DisplayAlertAsync("Hinweis", "Bitte Hersteller und Modell wählen.", "OK");
                return;
            }

            // Defaults to "pool" and is replaced by the member id only when pool is unchecked and
            // a member with a non-blank id is selected.
            string zugewiesenZu = "pool";
            if (!CbPool.IsChecked)
            {
                var m = PkMitglied.SelectedItem as MitgliedReadDtoEx;
                if (m is not null && !string.IsNullOrWhiteSpace(m.MitgliedId))
                    zugewiesenZu = m.MitgliedId!;
                else
                {
                    await UiHost.DisplayAlertAsync("Hinweis", "Bitte ein Mitglied auswählen oder 'Pool' aktivieren.", "OK");
                    return;
                }
            }

            try
            {
                object? ok = null;

                // Each branch builds its type-specific create DTO with the same fields and sets
                // kleidung_typ to the same key used for the dispatch.
                switch (_selApiTyp)
                {
                    case "helm":
                        ok = await _storeHelm.CreateAsync(new SchutzHelmCreateDto
                        {
                            kleidung_typ = "helm",
                            barcode = _enteredBarcode,
                            groesse = groesse,
                            hersteller = hersteller,
                            modell = modell,
                            beschaffungsjahr = year,
                            zugewiesen_zu = zugewiesenZu
                        });
                        break;
                    case "jacke":
                        ok = await _storeJacke.CreateAsync(new SchutzJackeCreateDto
                        {
                            kleidung_typ = "jacke",
                            barcode = _enteredBarcode,
                            groesse = groesse,
                            hersteller = hersteller,
                            modell = modell,
                            beschaffungsjahr = year,
                            zugewiesen_zu = zugewiesenZu
                        });
                        break;
                    case "hose":
                        ok = await _storeHose.CreateAsync(new SchutzHoseCreateDto
                        {
                            kleidung_typ = "hose",
                            barcode = _enteredBarcode,
                            groesse = groesse,
                            hersteller = hersteller,
                            modell = modell,
                            beschaffungsjahr = year,
                            zugewiesen_zu = zugewiesenZu
                        });
                        break;
                    case "handschuhe_pa":
                        ok = await _storeHpa.CreateAsync(new SchutzHandschuhePACreateDto
                        {
                            kleidung_typ = "handschuhe_pa",
                            barcode = _enteredBarcode,
                            groesse = groesse,
                            hersteller = hersteller,
                            modell = modell,
                            beschaffungsjahr = year,
                            zugewiesen_zu = zugewiesenZu
                        });
                        break;
                    case "handschuhe_th":
                        ok = await _storeHth.CreateAsync(new SchutzHandschuheTHCreateDto
                        {
                            kleidung_typ = "handschuhe_th",
                            barcode = _enteredBarcode,
                            groesse = groesse,
                            hersteller = hersteller,
                            modell = modell,
                            beschaffungsjahr = year,
                            zugewiesen_zu = zugewiesenZu
                        });
                        break;
                    case "stiefel":
                        ok = await _storeStiefel.CreateAsync(new SchutzStiefelCreateDto
                        {
                            kleidung_typ = "stiefel",
                            barcode = _enteredBarcode,
                            groesse = groesse,
                            hersteller = hersteller,
                            modell = modell,
                            beschaffungsjahr = year,
                            zugewiesen_zu = zugewiesenZu
                        });
                        break;
                }

                // A null result, including an unknown type key that makes no call, counts as a
                // failure, and the create form stays open.
                if (ok is null)
                {
                    await UiHost.DisplayAlertAsync("Fehler", "Anlegen fehlgeschlagen.", "OK");
                    return;
                }

                await UiHost.DisplayAlertAsync("OK", "Datensatz angelegt.", "OK");
                // On success, both the create form and the main overlay close, and the stock list
                // is reloaded to include the new record.
                OverlayCreate.IsVisible = false;
                CloseOverlay();

                await ReloadBestandAsync();
            }
            catch (Exception ex)
            {
                await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
            }
        }

        /// <summary>
        /// Any change to the search box or a column filter recomputes the whole filtered list.
        /// </summary>
        private void BestandFilter_Changed(object sender, EventArgs e) => ApplyBestandFilter();

        private void BestandFilterReset_Clicked(object sender, EventArgs e)
        {
            SbBestandSearch.Text = string.Empty;
            FltBestandTyp.Text = string.Empty;
            FltBestandModell.Text = string.Empty;
            // The explicit call applies the cleared filters whether or not the controls raised
            // their own change events.
            ApplyBestandFilter();
        }

        #endregion

        #region Helper

        /// <summary>
        /// Reads zugewiesen_zu through dynamic, so the member is resolved on the item's runtime
        /// type. A null item, a blank value or "pool" in any casing counts as in the pool: "POOL"
        /// gives true and "42" gives false.
        /// </summary>
        private static bool IsInPool(SchutzkleidungReadBase item)
        {
            var zug = ((dynamic?)item)?.zugewiesen_zu as string;
            return string.IsNullOrWhiteSpace(zug) || zug.Equals("pool", StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Startpunkt

        /// <summary>
        /// Loading the catalog is the first work done when the view appears.
        /// </summary>
        private async void ContentView_Loaded(object sender, EventArgs e)
        {
            await ReloadKatalogAsync();
        }

        #endregion

        #region Helfer

        /// <summary>
        /// Runs the action at once when already on the main thread, and otherwise queues it there.
        /// This lets ApplyBestandFilter be called from an await continuation on another thread.
        /// </summary>
        private static void RunOnUi(Action action)
        {
            if (MainThread.IsMainThread) action();
            else MainThread.BeginInvokeOnMainThread(action);
        }

        #endregion
    }
}
