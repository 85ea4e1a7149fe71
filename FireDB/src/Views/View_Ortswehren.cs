/*
 * Manages a list of Ortswehr records next to two web-view maps, one inline and one in a fullscreen
 * overlay, and keeps the list and the maps in step. Records are loaded, created, edited and
 * deleted through the injected store. Each change updates the bound ObservableCollection in place,
 * then pushes fresh map points to the maps and focuses the affected point. Each map loads its page
 * once, is marked ready by its Navigated event, and ignores pushes until then. One field holds the
 * selected ID, which row flags, focus calls and reloads all read, so a selection outlives reloads
 * and edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using Microsoft.Maui.Controls;

using FireDB.Models;
using FireDB.Services;

namespace FireDB.Views
{
    public partial class View_Ortswehren : ContentView
    {
        /// <summary>
        /// Backing collection for the list. It is bound once in the constructor, so later code must
        /// mutate this instance rather than replace it.
        /// </summary>
        private readonly ObservableCollection<OrtswehrListItemVm> _items = new();

        private readonly MainPage _main;
        private readonly IDataStoreStringId<OrtswehrReadDto, OrtswehrCreateDto, OrtswehrUpdateDto> _storeOrtswehr;
        private readonly OrtswehrMapStore _mapStore;

        /// <summary>
        /// Holds the record whose edit overlay is open, and null otherwise. It is taken from a
        /// row's Data, so it can be the same instance the list row shows.
        /// </summary>
        private OrtswehrReadDto? _editItem;
        private string? _selectedOrtswehrId;
        /// <summary>
        /// _mapInitialized means the page source has been set. _mapReady means the page finished
        /// navigating. Point pushes check only _mapReady.
        /// </summary>
        private bool _mapInitialized;
        private bool _mapReady;

        /// <summary>
        /// Same pair of flags as above, but for the fullscreen map, which loads its page separately
        /// the first time its overlay opens.
        /// </summary>
        private bool _mapFullscreenInitialized;
        private bool _mapFullscreenReady;

        public View_Ortswehren(
            MainPage main,
            IDataStoreStringId<OrtswehrReadDto, OrtswehrCreateDto, OrtswehrUpdateDto> storeOrtswehr,
            OrtswehrMapStore mapStore)
        {
            InitializeComponent();

            _main = main;
            _storeOrtswehr = storeOrtswehr;
            _mapStore = mapStore;

            // The null check keeps the constructor from failing if the list control is absent
            // after InitializeComponent.
            if (ListOrtswehr is not null)
            {
                ListOrtswehr.ItemsSource = _items;
            }
        }

        private void SetBusy(bool isBusy)
        {
            BusyOverlay.IsVisible = isBusy;
        }

        private void UpdateSelection(string? ortswehrId)
        {
            _selectedOrtswehrId = ortswehrId;

            // Clearing and re-adding the same instances makes the collection raise remove and add
            // notifications, so rows are rebuilt with the new IsSelected value. A null or blank ID
            // deselects every row.
            var snapshot = _items.ToList();
            _items.Clear();

            foreach (var item in snapshot)
            {
                item.IsSelected = !string.IsNullOrWhiteSpace(ortswehrId) && item.ortswehr_id == ortswehrId;
                _items.Add(item);
            }
        }

        private Task EnsureMapInitializedAsync()
        {
            // Idempotent: the page URL is assigned only on the first call. Later calls return at
            // once, so reloading the view does not reload the map page.
            if (_mapInitialized || MapWebView is null)
                return Task.CompletedTask;

            _mapInitialized = true;
            MapWebView.Source = _mapStore.GetMapPageUrl();
            return Task.CompletedTask;
        }

        private Task EnsureFullscreenMapInitializedAsync()
        {
            if (_mapFullscreenInitialized || MapWebViewFullscreen is null)
                return Task.CompletedTask;

            _mapFullscreenInitialized = true;
            MapWebViewFullscreen.Source = _mapStore.GetMapPageUrl();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs after the map page has navigated. Points can only be pushed once the flag is set;
        /// pushes before that return without doing anything. The 250 ms pause comes before the
        /// first push.
        /// </summary>
        private async void MapWebView_Navigated(object? sender, WebNavigatedEventArgs e)
        {
            try
            {
                _mapReady = true;
                await Task.Delay(250);
                await PushMapPointsAsync();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fullscreen counterpart of MapWebView_Navigated; it only pushes points and does not focus
        /// the selection.
        /// </summary>
        private async void MapWebViewFullscreen_Navigated(object? sender, WebNavigatedEventArgs e)
        {
            try
            {
                _mapFullscreenReady = true;
                await Task.Delay(250);
                await PushMapPointsToFullscreenAsync();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fetches all points from the map store, serializes them to JSON and passes them to the
        /// page's setPoints function as a literal argument. The call is skipped until the inline
        /// map reports navigation.
        /// </summary>
        private async Task PushMapPointsAsync()
        {
            if (!_mapReady || MapWebView is null)
                return;

            try
            {
                var points = await _mapStore.GetMapPointsAsync();
                var payload = JsonSerializer.Serialize(points);
                await MapWebView.EvaluateJavaScriptAsync($"window.setPoints({payload});");
            }
            catch (Exception ex)
            {
                // A load or script failure is reported to the user instead of being thrown to the
                // caller.
                await _main.DisplayAlert("Karte", $"Kartenpunkte konnten nicht geladen werden: {ex.Message}", "OK");
            }
        }

        private async Task PushMapPointsToFullscreenAsync()
        {
            if (!_mapFullscreenReady || MapWebViewFullscreen is null)
                return;

            try
            {
                var points = await _mapStore.GetMapPointsAsync();
                var payload = JsonSerializer.Serialize(points);
                await MapWebViewFullscreen.EvaluateJavaScriptAsync($"window.setPoints({payload});");
            }
            catch (Exception ex)
            {
                await _main.DisplayAlert("Karte", $"Kartenpunkte konnten nicht geladen werden: {ex.Message}", "OK");
            }
        }

        /// <summary>
        /// Marks the row selected before any map work, so the list reflects the choice even if
        /// every map call fails. Points are re-pushed before focusing so the target point exists on
        /// the page. The fullscreen map is touched only while its overlay is visible.
        /// </summary>
        private async Task FocusMapPointAsync(string ortswehrId)
        {
            if (string.IsNullOrWhiteSpace(ortswehrId))
                return;

            UpdateSelection(ortswehrId);

            try
            {
                await PushMapPointsAsync();
                if (_mapReady && MapWebView is not null)
                {
                    await MapWebView.EvaluateJavaScriptAsync($"window.focusPointById('{EscapeJs(ortswehrId)}');");
                }

                if (MapFullscreenOverlay.IsVisible)
                {
                    await PushMapPointsToFullscreenAsync();
                    if (_mapFullscreenReady && MapWebViewFullscreen is not null)
                    {
                        await MapWebViewFullscreen.EvaluateJavaScriptAsync($"window.focusPointById('{EscapeJs(ortswehrId)}');");
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Escapes for a single-quoted JavaScript string. Backslashes must be doubled first, or the
        /// backslash added before a quote would be doubled too. Example: a'b becomes a\'b, and a\b
        /// becomes a\\b.
        /// </summary>
        private static string EscapeJs(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Re-sends points to the visible maps, then refocuses the current selection, if there is
        /// one.
        /// </summary>
        private async void BtnReloadMap_Clicked(object? sender, EventArgs e)
        {
            await PushMapPointsAsync();
            if (MapFullscreenOverlay.IsVisible)
            {
                await PushMapPointsToFullscreenAsync();
            }

            if (!string.IsNullOrWhiteSpace(_selectedOrtswehrId))
            {
                await FocusMapPointAsync(_selectedOrtswehrId!);
            }
        }

        private async void BtnNewEntry_Clicked(object? sender, EventArgs e)
        {
            // Clears input left over from an earlier create before showing the overlay.
            EntryCreateName.Text = string.Empty;
            EntryCreateStrasse.Text = string.Empty;
            EntryCreatePlz.Text = string.Empty;
            EntryCreateOrt.Text = string.Empty;

            CreateOverlay.IsVisible = true;

            // Focus is requested 50 ms after the overlay becomes visible.
            await Task.Delay(50);
            EntryCreateName.Focus();
        }

        private void BtnCreateCancel_Clicked(object? sender, EventArgs e)
        {
            CreateOverlay.IsVisible = false;
        }

        private async void BtnCreateSave_Clicked(object? sender, EventArgs e)
        {
            await SaveNewEntryAsync();
        }

        /// <summary>
        /// Validates in two steps: the name must be non-blank, and PLZ may be empty but otherwise
        /// must parse as an int. For example, "29221" gives 29221, while "29 221" fails and shows
        /// an alert. Blank street or place are sent as null.
        /// </summary>
        private async Task SaveNewEntryAsync()
        {
            var name = (EntryCreateName.Text ?? string.Empty).Trim();
            var strasse = (EntryCreateStrasse.Text ?? string.Empty).Trim();
            var ort = (EntryCreateOrt.Text ?? string.Empty).Trim();
            var plzText = (EntryCreatePlz.Text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(name))
            {
                await _main.DisplayAlert("Eingabefehler", "Bitte einen Ortswehr-Namen eingeben.", "OK");
                return;
            }

            int? plz = null;
            if (!string.IsNullOrWhiteSpace(plzText))
            {
                if (!int.TryParse(plzText, out var parsed))
                {
                    await _main.DisplayAlert("Eingabefehler", "PLZ muss eine Zahl sein.", "OK");
                    return;
                }
                plz = parsed;
            }

            try
            {
                SetBusy(true);

                var dto = new OrtswehrCreateDto
                {
                    ortswehr_name = name,
                    ortswehr_strasse = string.IsNullOrWhiteSpace(strasse) ? null : strasse,
                    ortswehr_plz = plz,
                    ortswehr_ort = string.IsNullOrWhiteSpace(ort) ? null : ort
                };

                var created = await _storeOrtswehr.CreateAsync(dto);

                // If the store returns null, the list is left as it is, but the overlay still
                // closes and the maps are still refreshed.
                if (created is not null)
                {
                    _items.Add(new OrtswehrListItemVm { Data = created, IsSelected = false });
                    // The new row is appended and then moved to its name/ID position, so the list
                    // is not reloaded.
                    SortListInPlace();
                    UpdateCountLabel();
                }

                CreateOverlay.IsVisible = false;

                await PushMapPointsAsync();
                // This is a no-op unless the fullscreen map has already finished navigating.
                await PushMapPointsToFullscreenAsync();

                if (created is not null)
                {
                    await FocusMapPointAsync(created.ortswehr_id);
                }
            }
            catch (Exception ex)
            {
                await _main.DisplayAlert("Fehler beim Speichern", ex.Message, "OK");
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// The first open only sets the fullscreen page source, and its Navigated handler pushes
        /// the points later. On reopening, the page is already ready, so points are pushed and the
        /// selection is focused right away.
        /// </summary>
        private async void MapContainer_Tapped(object? sender, TappedEventArgs e)
        {
            MapFullscreenOverlay.IsVisible = true;
            await EnsureFullscreenMapInitializedAsync();

            if (_mapFullscreenReady)
            {
                await PushMapPointsToFullscreenAsync();

                if (!string.IsNullOrWhiteSpace(_selectedOrtswehrId))
                {
                    await FocusMapPointAsync(_selectedOrtswehrId!);
                }
            }
        }

        private void BtnCloseFullscreenMap_Clicked(object? sender, EventArgs e)
        {
            MapFullscreenOverlay.IsVisible = false;
        }

        /// <summary>
        /// The map page starts loading before the list request. If the list finishes first, its
        /// point pushes return early and the Navigated handler delivers the points later.
        /// </summary>
        private async void ContentView_Loaded(object? sender, EventArgs e)
        {
            await EnsureMapInitializedAsync();
            await ReloadListAsync();
        }

        private async void RefreshOrtswehr_Refreshing(object? sender, EventArgs e)
        {
            await ReloadListAsync();

            // Stops the pull-to-refresh spinner, including when the load failed, because
            // ReloadListAsync handles its own errors.
            if (RefreshOrtswehr is not null)
                RefreshOrtswehr.IsRefreshing = false;
        }

        /// <summary>
        /// Clears the list before fetching, so a failed load leaves it empty. A null result is
        /// treated as an empty list. Rows are sorted by name, then by ID, and keep their selection
        /// by comparing against the stored ID.
        /// </summary>
        private async Task ReloadListAsync()
        {
            try
            {
                SetBusy(true);

                _items.Clear();

                var all = await _storeOrtswehr.GetAllAsync() ?? new List<OrtswehrReadDto>();

                foreach (var item in all
                    .OrderBy(x => x.ortswehr_name)
                    .ThenBy(x => x.ortswehr_id))
                {
                    _items.Add(new OrtswehrListItemVm
                    {
                        Data = item,
                        IsSelected = item.ortswehr_id == _selectedOrtswehrId
                    });
                }

                UpdateCountLabel();
            }
            catch (Exception ex)
            {
                await _main.DisplayAlert("Fehler beim Laden", ex.Message, "OK");
            }
            finally
            {
                SetBusy(false);
            }

            // Map pushes run after the finally block, so the busy overlay is already hidden, and
            // they run even when loading failed.
            await PushMapPointsAsync();
            await PushMapPointsToFullscreenAsync();

            if (!string.IsNullOrWhiteSpace(_selectedOrtswehrId))
            {
                await FocusMapPointAsync(_selectedOrtswehrId!);
            }
        }

        private void UpdateCountLabel()
        {
            if (LblCount is not null)
                LblCount.Text = $"{_items.Count} Einträge";
        }

        /// <summary>
        /// Reorders the existing instances with Move instead of rebuilding the collection. Example:
        /// C,A,B with target A,B,C. At target 0, A moves from index 1 to give A,C,B. At target 1, B
        /// moves from index 2 to give A,B,C. Target 2 already matches.
        /// </summary>
        private void SortListInPlace()
        {
            var sorted = _items
                .OrderBy(x => x.ortswehr_name)
                .ThenBy(x => x.ortswehr_id)
                .ToList();

            for (int target = 0; target < sorted.Count; target++)
            {
                // Compares by reference because sorted holds the same view-model instances as
                // _items.
                if (!ReferenceEquals(_items[target], sorted[target]))
                {
                    var currentIndex = _items.IndexOf(sorted[target]);
                    if (currentIndex >= 0 && currentIndex != target)
                    {
                        _items.Move(currentIndex, target);
                    }
                }
            }
        }

        private async void Row_FocusMap_Tapped(object? sender, TappedEventArgs e)
        {
            // The tapped row passes its view model as the gesture parameter. Any other parameter
            // is ignored.
            if (e?.Parameter is not OrtswehrListItemVm vm)
                return;

            await FocusMapPointAsync(vm.ortswehr_id);
        }

        private async void Row_Action_Tapped(object? sender, TappedEventArgs e)
        {
            if (e?.Parameter is not OrtswehrListItemVm vm)
                return;

            var item = vm.Data;

            // Cancelling or dismissing the sheet returns "Abbrechen" or null, and neither matches
            // the two branches below, so nothing happens.
            var action = await _main.DisplayActionSheet(
                $"Ortswehr: {item.ortswehr_name}",
                "Abbrechen",
                null,
                "Bearbeiten",
                "Löschen");

            if (action == "Löschen")
            {
                await DeleteItemAsync(item);
                return;
            }

            if (action == "Bearbeiten")
            {
                OpenEditOverlay(item);
            }
        }

        /// <summary>
        /// Only street, PLZ and place are editable. The name is not part of the edit form or the
        /// update DTO.
        /// </summary>
        private void OpenEditOverlay(OrtswehrReadDto item)
        {
            _editItem = item;

            EntryEditStrasse.Text = item.ortswehr_strasse ?? string.Empty;
            EntryEditPlz.Text = (item.ortswehr_plz?.ToString()) ?? string.Empty;
            EntryEditOrt.Text = item.ortswehr_ort ?? string.Empty;

            EditOverlay.IsVisible = true;
        }

        private void CloseEditOverlay()
        {
            EditOverlay.IsVisible = false;
            // Clearing _editItem makes a later save click return early until an overlay is opened
            // again.
            _editItem = null;

            EntryEditStrasse.Text = string.Empty;
            EntryEditPlz.Text = string.Empty;
            EntryEditOrt.Text = string.Empty;
        }

        private void BtnEditCancel_Clicked(object? sender, EventArgs e)
        {
            CloseEditOverlay();
        }

        private async void BtnEditSave_Clicked(object? sender, EventArgs e)
        {
            if (_editItem is null)
                return;

            // The ID is checked before any input parsing because it is the key passed to
            // UpdateAsync.
            if (string.IsNullOrWhiteSpace(_editItem.ortswehr_id))
            {
                await _main.DisplayAlert("Fehler", "Ungültige ID.", "OK");
                return;
            }

            var strasseRaw = (EntryEditStrasse.Text ?? string.Empty).Trim();
            var ortRaw = (EntryEditOrt.Text ?? string.Empty).Trim();

            // PLZ follows the same rule as in create: empty becomes null, and any non-integer text
            // stops the save with an alert.
            int? plz = null;
            var plzText = (EntryEditPlz.Text ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(plzText))
            {
                if (!int.TryParse(plzText, out var plzParsed))
                {
                    await _main.DisplayAlert("Eingabefehler", "PLZ muss eine Zahl sein.", "OK");
                    return;
                }

                plz = plzParsed;
            }

            var strasseOrNull = string.IsNullOrWhiteSpace(strasseRaw) ? null : strasseRaw;
            var ortOrNull = string.IsNullOrWhiteSpace(ortRaw) ? null : ortRaw;

            var dto = new OrtswehrUpdateDto
            {
                ortswehr_strasse = strasseOrNull,
                ortswehr_plz = plz,
                ortswehr_ort = ortOrNull
            };

            try
            {
                SetBusy(true);

                var updated = await _storeOrtswehr.UpdateAsync(_editItem.ortswehr_id, dto);

                // When the store returns the saved record, the old row is replaced at the same
                // index with a fresh view model, then re-sorted. The lookup uses _editItem before
                // CloseEditOverlay clears it.
                if (updated is not null)
                {
                    var vm = _items.FirstOrDefault(x => x.ortswehr_id == _editItem.ortswehr_id);
                    if (vm is not null)
                    {
                        var idx = _items.IndexOf(vm);
                        if (idx >= 0)
                        {
                            _items.RemoveAt(idx);
                            _items.Insert(idx, new OrtswehrListItemVm
                            {
                                Data = updated,
                                IsSelected = updated.ortswehr_id == _selectedOrtswehrId
                            });
                        }
                    }

                    SortListInPlace();
                    CloseEditOverlay();

                    await PushMapPointsAsync();
                    await PushMapPointsToFullscreenAsync();
                    await FocusMapPointAsync(updated.ortswehr_id);
                    return;
                }

                // When the store returns null, the entered values are written into the existing
                // row's Data and into _editItem, which may be the same object.
                var fallback = _items.FirstOrDefault(x => x.ortswehr_id == _editItem.ortswehr_id);
                if (fallback is not null)
                {
                    fallback.Data.ortswehr_strasse = strasseOrNull;
                    fallback.Data.ortswehr_plz = plz;
                    fallback.Data.ortswehr_ort = ortOrNull;
                }

                _editItem.ortswehr_strasse = strasseOrNull;
                _editItem.ortswehr_plz = plz;
                _editItem.ortswehr_ort = ortOrNull;

                // The ID is captured here because CloseEditOverlay sets _editItem to null before
                // the focus call.
                var editedId = _editItem.ortswehr_id;

                // Rebuilds the rows with the unchanged selection so the in-place field changes are
                // shown.
                UpdateSelection(_selectedOrtswehrId);
                CloseEditOverlay();

                await PushMapPointsAsync();
                await PushMapPointsToFullscreenAsync();
                await FocusMapPointAsync(editedId);
            }
            catch (Exception ex)
            {
                await _main.DisplayAlert("Fehler beim Speichern", ex.Message, "OK");
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Asks for confirmation before doing anything. On success, the row is removed locally, the
        /// selection is cleared if the deleted record was selected, and the maps are refreshed
        /// without a focus call.
        /// </summary>
        private async Task DeleteItemAsync(OrtswehrReadDto item)
        {
            if (item is null)
                return;

            var ok = await _main.DisplayAlert(
                "Löschen bestätigen",
                $"Eintrag „{item.ortswehr_name}“ (ID {item.ortswehr_id}) dauerhaft löschen?",
                "Löschen",
                "Abbrechen");

            if (!ok)
                return;

            try
            {
                SetBusy(true);

                if (string.IsNullOrWhiteSpace(item.ortswehr_id))
                {
                    await _main.DisplayAlert("Löschen fehlgeschlagen", "Ungültige ID.", "OK");
                    // Returning here still runs the finally block, so the busy overlay is hidden.
                    return;
                }

                // If the delete throws, the local list and the selection stay unchanged and the
                // error is shown.
                await _storeOrtswehr.DeleteAsync(item.ortswehr_id);

                var vm = _items.FirstOrDefault(x => x.ortswehr_id == item.ortswehr_id);
                if (vm is not null)
                    _items.Remove(vm);

                if (_selectedOrtswehrId == item.ortswehr_id)
                    _selectedOrtswehrId = null;

                UpdateCountLabel();
                await PushMapPointsAsync();
                await PushMapPointsToFullscreenAsync();
            }
            catch (Exception ex)
            {
                await _main.DisplayAlert("Löschen fehlgeschlagen", ex.Message, "OK");
            }
            finally
            {
                SetBusy(false);
            }
        }
    }
}
