/*
 * A screen for looking up, listing, filtering, creating, editing, reactivating, deleting and
 * pooling PA masks through HTTP calls made with the client from `_mainPage.CreateApiClient()`. On
 * load it fetches the Ortswehr list and then both active and inactive masks. These are merged into
 * `_allItems`, and `ApplyFilter` copies the matching subset into the bound `_items`. Scanning a
 * barcode or picking a list row loads one record into the form through `FillForm`, which sets
 * `_current`. The `_isEditing` and `_isNew` flags, together with `_current`, decide the button
 * labels and form state in `UpdateUiState`. Saving sends a POST for new masks, a PATCH then a PUT
 * for consumed ones, and a PUT otherwise, and every successful change reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using FireDB.Models.AtemschutzModels;
using FireDB.Services;

namespace FireDB.Views
{
    public partial class View_PAMasken : ContentView
    {
        /// <summary>
        /// List row wrapper around a read DTO. The status label and colour are worked out once in
        /// the constructor, while the other properties read straight through to `Model`.
        /// </summary>
        public sealed class PAMaskeVm
        {
            public PAMaskenReadDto Model { get; }

            public PAMaskeVm(PAMaskenReadDto m)
            {
                Model = m;

                // Inactive masks are "Verbraucht" whatever their assignment: aktiv=false with
                // zugewiesen_zu "HLF" still gives the red "Verbraucht" label.
                if (!m.aktiv)
                {
                    status_label = "Verbraucht";
                    status_color = Colors.Red;
                    return;
                }

                // Any non-blank assignment other than "pool" (case-insensitive) counts as a
                // vehicle. A blank value or "pool" falls through to the pool status below.
                if (!string.IsNullOrWhiteSpace(m.zugewiesen_zu) &&
                    !string.Equals(m.zugewiesen_zu, "pool", StringComparison.OrdinalIgnoreCase))
                {
                    status_label = "Einsatzbereit (Fahrzeug)";
                    status_color = Colors.Green;
                    return;
                }

                status_label = "Einsatzbereit (Pool)";
                status_color = Colors.Green;
            }

            public bool aktiv => Model.aktiv;
            public string id => Model.pa_maske_id;
            public string barcode => Model.pa_maskebarcode;
            public string ortswehr_name => Model.ortswehr_name;
            public string zugewiesen_zu => Model.zugewiesen_zu;

            /// <summary>
            /// After trimming, " POOL " shows as "Pool". Otherwise fahrzeug_typ is shown when
            /// present, else the raw zugewiesen_zu, and a null result becomes an empty string.
            /// </summary>
            public string zugewiesen_zu_display =>
                string.Equals(Model.zugewiesen_zu?.Trim(), "pool", StringComparison.OrdinalIgnoreCase)
                    ? "Pool"
                    : (string.IsNullOrWhiteSpace(Model.fahrzeug_typ) ? Model.zugewiesen_zu : Model.fahrzeug_typ) ?? string.Empty;

            public string status_label { get; }
            public Color status_color { get; }
        }

        /// <summary>
        /// Entries for the Ortswehr picker; ortswehr_id is read through the converter named in the
        /// attribute during JSON deserialization.
        /// </summary>
        public sealed class OrtswehrReadDto
        {
            [System.Text.Json.Serialization.JsonConverter(typeof(FireDB.Models.AtemschutzModels.FlexibleStringConverter))]
            public string ortswehr_id { get; set; }
            public string ortswehr_name { get; set; }
        }

        /// <summary>
        /// `ApplyFilter` casts the picker's SelectedIndex straight to this enum, so the status
        /// picker's items must keep this order with index 0 as Alle.
        /// </summary>
        private enum StatusFilter
        {
            Alle = 0,
            EinsatzbereitFahrzeug,
            EinsatzbereitPool,
            Verbraucht
        }

        private readonly MainPage _mainPage;
        private readonly IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto> _storePAGeraet;
        private readonly IDataStoreStringId<PAMaskenReadDto, PAMaskenCreateDto, PAMaskenUpdateDto> _storePAMaske;

        /// <summary>
        /// `_items` is bound to the list and holds only the filtered rows. `_allItems` is the full
        /// merged set from the last successful reload and is replaced as a whole.
        /// </summary>
        private readonly ObservableCollection<PAMaskeVm> _items = new();
        private List<PAMaskeVm> _allItems = new();

        /// <summary>
        /// `_current` is the record shown in the form, and it is null for a new unsaved mask or
        /// after clearing. `_isNew` is only set together with `_isEditing`, and both are false in
        /// view mode.
        /// </summary>
        private PAMaskenReadDto _current;
        private bool _isEditing = false;
        private bool _isNew = false;

        private readonly ObservableCollection<OrtswehrReadDto> _ortswehren = new();
        private OrtswehrReadDto _selectedOrtswehr;

        public View_PAMasken(
            MainPage mainPage,
            IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto> storePAGeraet,
            IDataStoreStringId<PAMaskenReadDto, PAMaskenCreateDto, PAMaskenUpdateDto> storePAMaske)
        {
            // `InitializeComponent` must run before any named control is touched below.
            InitializeComponent();
            RespiratoryAccessUi.Apply(this);

            _mainPage = mainPage;
            _storePAGeraet = storePAGeraet;
            _storePAMaske = storePAMaske;

            ListDevices.ItemsSource = _items;
            PickerOrtswehr.ItemsSource = _ortswehren;

            // Ortswehr entries load before the masks so that later `FillForm` calls can match the
            // picker. Setting the status filter to 0 after the reload raises its change handler,
            // which filters again; `ApplyFilter` already treats -1 as Alle.
            Loaded += async (_, __) =>
            {
                await Task.Delay(50);
                EntryScan.Focus();

                await EnsureOrtswehrLoadedAsync();
                await ReloadListAsync();

                if (PickerFilterStatus.SelectedIndex < 0)
                    PickerFilterStatus.SelectedIndex = 0;

                UpdateUiState();
            };
        }

        /// <summary>
        /// All dialogs go through the main page, so they need a live `_mainPage`.
        /// </summary>
        private Task Alert(string title, string msg, string cancel = "OK") =>
            _mainPage.DisplayAlert(title, msg, cancel);

        private Task<bool> Confirm(string title, string msg, string accept, string cancel) =>
            _mainPage.DisplayAlert(title, msg, accept, cancel);

        /// <summary>
        /// "  " becomes null and " abc " becomes "abc", so blank text fields are sent as null
        /// rather than empty strings.
        /// </summary>
        private static string NullIfEmpty(string s) =>
            string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>
        /// A form opened by "Neu" has `_current` null, so this is false until the server returns
        /// the created record.
        /// </summary>
        private bool HasCurrent => _current != null && !string.IsNullOrWhiteSpace(_current.pa_maske_id);
        private bool IsConsumedSelected => _current != null && !_current.aktiv;

        private void UpdateUiState()
        {
            UpdateEditSaveButton();
            UpdateDeleteButton();
            UpdatePoolButton();
            SetFormEnabled(_isEditing);
        }

        /// <summary>
        /// In view mode the label is "Bearbeiten". While editing an existing consumed mask it is
        /// "Aktivieren", and in any other edit it is "Speichern".
        /// </summary>
        private void UpdateEditSaveButton()
        {
            // Returns early if the control is null, here and in the sibling updaters.
            if (BtnEditSave == null) return;

            if (!_isEditing)
                BtnEditSave.Text = "Bearbeiten";
            else
                BtnEditSave.Text = IsConsumedSelected && !_isNew ? "Aktivieren" : "Speichern";

            // With nothing loaded and no edit in progress the button is disabled. After "Neu" it
            // stays enabled through `_isNew` even though `HasCurrent` is false.
            BtnEditSave.IsEnabled = _isEditing || HasCurrent || _isNew;
        }

        private void UpdateDeleteButton()
        {
            if (BtnDelete == null) return;
            BtnDelete.IsEnabled = HasCurrent;
        }

        private void UpdatePoolButton()
        {
            if (BtnPool == null) return;

            // A blank assignment also counts as pool, so the button is only enabled for a loaded
            // mask assigned to something other than the pool. `aktiv` is not checked here.
            var isPool =
                string.Equals(_current?.zugewiesen_zu, "pool", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(_current?.zugewiesen_zu);

            BtnPool.IsVisible = HasCurrent;
            BtnPool.IsEnabled = HasCurrent && !isPool;
            BtnPool.Text = "Pool";
        }

        /// <summary>
        /// The ID and barcode fields are never editable. The barcode comes from the loaded record
        /// or the scan field, and the ID from the server.
        /// </summary>
        private void SetFormEnabled(bool enabled)
        {
            EntryId.IsEnabled = false;
            EntryBarcode.IsEnabled = false;

            DpLastCheck.IsEnabled = enabled;
            DpNextCheck.IsEnabled = enabled;
            EntryLastChecker.IsEnabled = enabled;
            EntryPruefdruck.IsEnabled = enabled;
            EntryZustand.IsEnabled = enabled;
            PickerOrtswehr.IsEnabled = enabled;
        }

        /// <summary>
        /// Copies a record into the form and makes it `_current` without touching the edit flags,
        /// so callers reset those themselves. Default (unset) dates are shown as today, and today
        /// plus 180 days for the next check.
        /// </summary>
        private void FillForm(PAMaskenReadDto d)
        {
            _current = d;

            EntryId.Text = d.pa_maske_id ?? "";
            EntryBarcode.Text = d.pa_maskebarcode ?? "";
            DpLastCheck.Date = d.pa_maske_lastcheck == default ? DateTime.Today : d.pa_maske_lastcheck;
            DpNextCheck.Date = d.pa_maske_nextcheck == default ? DateTime.Today.AddDays(180) : d.pa_maske_nextcheck;
            EntryLastChecker.Text = d.pa_maske_lastchecker ?? "";
            EntryPruefdruck.Text = d.pa_maske_pruefdruck ?? "";
            EntryZustand.Text = d.pa_maske_zustand ?? "";

            // The picker is matched by id first and by name only when no id is present, both
            // case-insensitive. No match, or neither value, leaves the picker unselected (-1).
            if (!string.IsNullOrWhiteSpace(d.ortswehr_id))
            {
                // If d.ortswehr_id is "3" and the third loaded entry has id "3", the pair index 2
                // is found and SelectedIndex becomes 2. With no match, FirstOrDefault gives null
                // and `?? -1` applies.
                var idx0 = _ortswehren
                    .Select((ow, i) => new { ow, i })
                    .FirstOrDefault(t => string.Equals(t.ow.ortswehr_id, d.ortswehr_id, StringComparison.OrdinalIgnoreCase))?.i ?? -1;
                PickerOrtswehr.SelectedIndex = idx0 >= 0 ? idx0 : -1;
            }
            else if (!string.IsNullOrWhiteSpace(d.ortswehr_name))
            {
                var idx = _ortswehren
                    .Select((ow, i) => new { ow, i })
                    .FirstOrDefault(t => string.Equals(t.ow.ortswehr_name, d.ortswehr_name, StringComparison.OrdinalIgnoreCase))?.i ?? -1;
                PickerOrtswehr.SelectedIndex = idx >= 0 ? idx : -1;
            }
            else
            {
                PickerOrtswehr.SelectedIndex = -1;
            }

            // Synced explicitly so the save code reads the right Ortswehr even if the picker's
            // change handler has not run.
            _selectedOrtswehr = PickerOrtswehr.SelectedItem as OrtswehrReadDto;

            UpdateUiState();
        }

        /// <summary>
        /// Resets the form to an empty view state. The last-checker field is prefilled from the
        /// session rather than cleared.
        /// </summary>
        private void ClearForm()
        {
            _current = null;

            EntryId.Text = string.Empty;
            EntryBarcode.Text = string.Empty;
            EntryLastChecker.Text = GetDefaultLastchecker();
            EntryPruefdruck.Text = string.Empty;
            EntryZustand.Text = string.Empty;
            PickerOrtswehr.SelectedIndex = -1;
            _selectedOrtswehr = null;

            DpLastCheck.Date = DateTime.Today;
            DpNextCheck.Date = DateTime.Today.AddDays(180);

            _isEditing = false;
            _isNew = false;

            // Any exception from clearing the list selection is swallowed, and the remaining
            // resets still run.
            try { ListDevices.SelectedItem = null; } catch { }

            UpdateUiState();
        }

        /// <summary>
        /// Fetches the list only while the collection is empty. After a failure it stays empty, so
        /// a later call tries again.
        /// </summary>
        private async Task EnsureOrtswehrLoadedAsync()
        {
            if (_ortswehren.Count > 0)
                return;

            try
            {
                var http = _mainPage.CreateApiClient();
                var list = await http.GetFromJsonAsync<List<OrtswehrReadDto>>("ortswehr/");
                list ??= new List<OrtswehrReadDto>();

                _ortswehren.Clear();
                foreach (var ow in list)
                    _ortswehren.Add(ow);
            }
            catch (Exception ex)
            {
                await Alert("Fehler (Ortswehr)", ex.Message);
            }
        }

        private void PickerOrtswehr_SelectedIndexChanged(object sender, EventArgs e)
        {
            _selectedOrtswehr = PickerOrtswehr.SelectedItem as OrtswehrReadDto;
        }

        /// <summary>
        /// Fetches active and inactive masks separately. Ids that appear twice are merged
        /// case-insensitively, and the first copy, from the active list, is kept. Numeric ids sort
        /// ascending and non-numeric ones go last through int.MaxValue: ids "10", "2", "X" come out
        /// as 2, 10, X. On any error the previous `_allItems` and list stay as they were.
        /// </summary>
        private async Task ReloadListAsync()
        {
            try
            {
                var http = _mainPage.CreateApiClient();

                var active = await http.GetFromJsonAsync<List<PAMaskenReadDto>>("pamaske?aktiv=true") ?? new List<PAMaskenReadDto>();
                var inactive = await http.GetFromJsonAsync<List<PAMaskenReadDto>>("pamaske?aktiv=false") ?? new List<PAMaskenReadDto>();

                var merged = active
                    .Concat(inactive)
                    .GroupBy(m => m.pa_maske_id, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .OrderBy(m => int.TryParse(m.pa_maske_id, out var i) ? i : int.MaxValue)
                    .ToList();

                _allItems = merged.Select(dto => new PAMaskeVm(dto)).ToList();

                ApplyFilter();
                UpdateUiState();
            }
            catch (Exception ex)
            {
                await Alert("Fehler (Liste)", ex.Message);
            }
        }

        private void ApplyFilter()
        {
            // An unselected picker (-1) is treated as Alle.
            var status = (StatusFilter)(PickerFilterStatus.SelectedIndex >= 0 ? PickerFilterStatus.SelectedIndex : 0);
            // The search is a lowercase substring match on id, barcode and Ortswehr name, so "12"
            // finds id "120" as well as barcode "A12".
            var q = (EntryFilterSearch.Text ?? string.Empty).Trim().ToLowerInvariant();

            IEnumerable<PAMaskeVm> seq = _allItems;

            // These conditions repeat the status rules in `PAMaskeVm`, so a change to one set of
            // rules needs the same change in the other.
            seq = status switch
            {
                StatusFilter.EinsatzbereitFahrzeug => seq.Where(vm =>
                    vm.aktiv &&
                    !string.IsNullOrWhiteSpace(vm.zugewiesen_zu) &&
                    !string.Equals(vm.zugewiesen_zu, "pool", StringComparison.OrdinalIgnoreCase)),

                StatusFilter.EinsatzbereitPool => seq.Where(vm =>
                    vm.aktiv &&
                    (string.IsNullOrWhiteSpace(vm.zugewiesen_zu) ||
                     string.Equals(vm.zugewiesen_zu, "pool", StringComparison.OrdinalIgnoreCase))),

                StatusFilter.Verbraucht => seq.Where(vm => !vm.aktiv),

                _ => seq
            };

            if (!string.IsNullOrWhiteSpace(q))
            {
                seq = seq.Where(vm =>
                    (vm.id ?? string.Empty).ToLowerInvariant().Contains(q) ||
                    (vm.barcode ?? string.Empty).ToLowerInvariant().Contains(q) ||
                    (vm.ortswehr_name ?? string.Empty).ToLowerInvariant().Contains(q));
            }

            _items.Clear();
            foreach (var vm in seq)
                _items.Add(vm);
        }

        private void PickerFilterStatus_SelectedIndexChanged(object sender, EventArgs e) => ApplyFilter();
        private void EntryFilterSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

        /// <summary>
        /// The explicit call ensures a final filter pass even when neither control's value actually
        /// changed.
        /// </summary>
        private void BtnResetFilter_Clicked(object sender, EventArgs e)
        {
            PickerFilterStatus.SelectedIndex = 0;
            EntryFilterSearch.Text = string.Empty;
            ApplyFilter();
        }

        /// <summary>
        /// include_inactive=true lets consumed masks be found by scan as well. A 404 and an empty
        /// body give the same "Nicht gefunden" message, and other errors show the exception text.
        /// </summary>
        private async Task LoadByBarcodeAsync(string barcode)
        {
            try
            {
                var http = _mainPage.CreateApiClient();
                var dto = await http.GetFromJsonAsync<PAMaskenReadDto>("pamaske/barcode/" + Uri.EscapeDataString(barcode) + "?include_inactive=true");

                if (dto == null)
                {
                    await Alert("Nicht gefunden", "Keine PA-Maske zu diesem Barcode.");
                    return;
                }

                FillForm(dto);
                _isEditing = false;
                _isNew = false;
                UpdateUiState();
            }
            catch (HttpRequestException hre) when (hre.StatusCode == HttpStatusCode.NotFound)
            {
                await Alert("Nicht gefunden", "Keine PA-Maske zu diesem Barcode.");
            }
            catch (Exception ex)
            {
                await Alert("Fehler (Barcode)", ex.Message);
            }
        }

        /// <summary>
        /// If the field is empty or whitespace, nothing is loaded. Errors are handled inside
        /// `LoadByBarcodeAsync`, so this async void handler does not surface them.
        /// </summary>
        private async void EntryScan_Completed(object sender, EventArgs e)
        {
            var barcode = EntryScan.Text?.Trim();
            if (!string.IsNullOrWhiteSpace(barcode))
                await LoadByBarcodeAsync(barcode);
        }

        /// <summary>
        /// A deselect (empty selection) is ignored and leaves the form as it is. Otherwise the full
        /// record is fetched again by id, and a failed request or null body falls back to the row's
        /// cached model.
        /// </summary>
        private async void ListDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var sel = e.CurrentSelection?.FirstOrDefault() as PAMaskeVm;
            if (sel == null) return;

            try
            {
                var http = _mainPage.CreateApiClient();
                var dto = await http.GetFromJsonAsync<PAMaskenReadDto>("pamaske/" + Uri.EscapeDataString(sel.Model.pa_maske_id) + "?include_inactive=true");
                FillForm(dto ?? sel.Model);
            }
            catch
            {
                FillForm(sel.Model);
            }

            _isEditing = false;
            _isNew = false;
            UpdateUiState();
        }

        /// <summary>
        /// "Neu" requires a scanned barcode. The next id is fetched on a best-effort basis: if that
        /// fails, the ID field stays blank. The POST payload carries no id either way.
        /// </summary>
        private async void BtnNew_Clicked(object sender, EventArgs e)
        {
            var scanned = EntryScan.Text?.Trim();
            if (string.IsNullOrWhiteSpace(scanned))
            {
                await Alert("Hinweis", "Bitte zuerst einen Barcode scannen.");
                return;
            }

            try
            {
                var http = _mainPage.CreateApiClient();
                var nextIdText = string.Empty;
                try
                {
                    var nextId = await http.GetFromJsonAsync<int>("pamaske/next_id");
                    nextIdText = nextId.ToString(CultureInfo.InvariantCulture);
                }
                catch
                {
                }

                EntryId.Text = nextIdText;
                EntryBarcode.Text = scanned;
                DpLastCheck.Date = DateTime.Today;
                DpNextCheck.Date = DateTime.Today.AddDays(180);
                EntryLastChecker.Text = GetDefaultLastchecker();
                EntryPruefdruck.Text = string.Empty;
                EntryZustand.Text = string.Empty;
                PickerOrtswehr.SelectedIndex = -1;
                _selectedOrtswehr = null;

                // With `_current` null, `HasCurrent` is false, so delete and pool stay disabled
                // until the mask is saved.
                _current = null;
                _isNew = true;
                _isEditing = true;
                UpdateUiState();
            }
            catch (Exception ex)
            {
                await Alert("Fehler (Neu)", ex.Message);
            }
        }

        /// <summary>
        /// The same button both enters edit mode and saves, depending on `_isEditing`. Any
        /// exception, including a failed HTTP call, ends in the "Fehler (Speichern)" alert.
        /// </summary>
        private async void BtnEditSave_Clicked(object sender, EventArgs e)
        {
            try
            {
                var http = _mainPage.CreateApiClient();

                if (_isEditing)
                {
                    var idText = EntryId.Text?.Trim();
                    var barcode = EntryBarcode.Text?.Trim();

                    if (string.IsNullOrWhiteSpace(barcode))
                    {
                        await Alert("Fehler", "Barcode fehlt.");
                        return;
                    }

                    // The dates are read as nullable values, and if one is unset, today is used.
                    var lastcheck = DpLastCheck.Date ?? DateTime.Today;
                    var nextcheck = DpNextCheck.Date ?? DateTime.Today;
                    var lastchecker = NullIfEmpty(EntryLastChecker.Text);
                    var pruefdruck = NullIfEmpty(EntryPruefdruck.Text);
                    var zustand = NullIfEmpty(EntryZustand.Text);

                    var owId = _selectedOrtswehr?.ortswehr_id;
                    var owName = _selectedOrtswehr?.ortswehr_name;

                    HttpResponseMessage resp;

                    // New masks are always created in the pool. If the server returns the created
                    // record, the form shows it, including its server-assigned id.
                    if (_isNew)
                    {
                        var payload = new
                        {
                            pa_maskebarcode = barcode,
                            pa_maske_lastcheck = lastcheck,
                            pa_maske_nextcheck = nextcheck,
                            pa_maske_lastchecker = lastchecker,
                            pa_maske_pruefdruck = pruefdruck,
                            pa_maske_zustand = zustand,
                            ortswehr_id = owId,
                            ortswehr_name = owName,
                            zugewiesen_zu = "pool"
                        };

                        resp = await http.PostAsJsonAsync("pamaske", payload);

                        if (!resp.IsSuccessStatusCode)
                        {
                            var serverResp = await resp.Content.ReadAsStringAsync();
                            await Alert("Fehler (POST)", $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}\n\n{serverResp}");
                            return;
                        }

                        var created = await resp.Content.ReadFromJsonAsync<PAMaskenReadDto>();
                        if (created != null)
                            FillForm(created);
                    }
                    else
                    {
                        // Updates are addressed by the text in the ID field, not by `_current`.
                        if (string.IsNullOrWhiteSpace(idText))
                        {
                            await Alert("Fehler", "Ungültige oder fehlende ID.");
                            return;
                        }

                        // A consumed mask is first reactivated with a PATCH of aktiv=true, then
                        // updated with the PUT below. If the PATCH fails, nothing else is sent. If
                        // the PUT fails after a successful PATCH, the mask stays active on the
                        // server.
                        if (IsConsumedSelected)
                        {
                            var activateResp = await http.PatchAsJsonAsync(
                                "pamaske/" + Uri.EscapeDataString(idText),
                                new { aktiv = true });

                            if (!activateResp.IsSuccessStatusCode)
                            {
                                var activateServerResp = await activateResp.Content.ReadAsStringAsync();
                                await Alert(
                                    "Fehler (Aktivieren)",
                                    $"HTTP {(int)activateResp.StatusCode} {activateResp.ReasonPhrase}\n\n{activateServerResp}");
                                return;
                            }
                        }

                        var dto = new PAMaskenUpdateDto
                        {
                            pa_maskebarcode = barcode,
                            pa_maske_lastcheck = lastcheck,
                            pa_maske_nextcheck = nextcheck,
                            pa_maske_lastchecker = lastchecker,
                            pa_maske_pruefdruck = pruefdruck,
                            pa_maske_zustand = zustand,
                            ortswehr_id = string.IsNullOrWhiteSpace(owId) ? null : owId,
                            ortswehr_name = owName
                        };

                        resp = await http.PutAsJsonAsync("pamaske/" + Uri.EscapeDataString(idText), dto);

                        if (!resp.IsSuccessStatusCode)
                        {
                            var serverResp = await resp.Content.ReadAsStringAsync();
                            await Alert("Fehler (PUT)", $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}\n\n{serverResp}");
                            return;
                        }

                        var saved = await resp.Content.ReadFromJsonAsync<PAMaskenReadDto>();
                        if (saved != null)
                            FillForm(saved);
                    }

                    // This reads `_current` after `FillForm(saved)`, so it reflects the record
                    // returned by the server, or the previous record when the body was null or no
                    // record was returned.
                    var wasConsumed = IsConsumedSelected;

                    _isEditing = false;
                    _isNew = false;
                    // The list is reloaded before the final UI update so the buttons match the
                    // refreshed state.
                    await ReloadListAsync();
                    UpdateUiState();
                    if (wasConsumed)
                        await Alert("OK", "PA-Maske wurde aktiviert.");
                    else
                        await Alert("OK", "PA-Maskendaten wurden gespeichert.");
                }
                else
                {
                    // Edit mode is only entered while a barcode is shown in the form.
                    if (string.IsNullOrWhiteSpace(EntryBarcode.Text))
                    {
                        await Alert("Hinweis", "Keine PA-Maske geladen.");
                        return;
                    }

                    _isEditing = true;
                    UpdateUiState();
                }
            }
            catch (Exception ex)
            {
                await Alert("Fehler (Speichern)", ex.Message);
            }
        }

        /// <summary>
        /// The delete is addressed by the ID field and needs confirmation first. The server may
        /// deactivate a referenced mask instead of deleting it, and the response body is searched
        /// for "deaktiviert" to choose which message to show.
        /// </summary>
        private async void BtnDelete_Clicked(object sender, EventArgs e)
        {
            var idText = EntryId.Text?.Trim();
            if (string.IsNullOrWhiteSpace(idText))
            {
                await Alert("Hinweis", "Keine PA-Maske geladen.");
                return;
            }

            var ok = await Confirm(
                            "Löschen bestätigen",
                            "PA-Maske #" + idText + " wirklich dauerhaft löschen?",
                            "Ja, löschen",
                            "Abbrechen");
            if (!ok)
                return;

            try
            {
                // The selection is cleared first. The resulting empty selection change is ignored
                // by `ListDevices_SelectionChanged`, so it does not refill the form.
                ListDevices.SelectedItem = null;

                var http = _mainPage.CreateApiClient();
                var resp = await http.DeleteAsync("pamaske/" + Uri.EscapeDataString(idText));
                // A non-success status throws and ends in the "Fehler (Löschen)" alert, so the
                // list and form are left as they were.
                resp.EnsureSuccessStatusCode();
                var body = await resp.Content.ReadAsStringAsync();

                await ReloadListAsync();
                ClearForm();

                if (!string.IsNullOrWhiteSpace(body) && body.Contains("deaktiviert", StringComparison.OrdinalIgnoreCase))
                    await Alert("OK", "PA-Maske war referenziert und wurde deshalb als verbraucht markiert.");
                else
                    await Alert("OK", "PA-Maske dauerhaft gelöscht.");
            }
            catch (Exception ex)
            {
                await Alert("Fehler (Löschen)", ex.Message);
            }
        }

        /// <summary>
        /// Sends only zugewiesen_zu "pool" as a PATCH, then shows the returned record and reloads
        /// the list so the status column updates.
        /// </summary>
        private async void BtnPool_Clicked(object sender, EventArgs e)
        {
            var idText = EntryId.Text?.Trim();
            if (string.IsNullOrWhiteSpace(idText))
            {
                await Alert("Hinweis", "Keine PA-Maske geladen.");
                return;
            }

            try
            {
                var http = _mainPage.CreateApiClient();

                var payload = new { zugewiesen_zu = "pool" };
                var resp = await http.PatchAsJsonAsync("pamaske/" + Uri.EscapeDataString(idText), payload);
                resp.EnsureSuccessStatusCode();

                var dto = await resp.Content.ReadFromJsonAsync<PAMaskenReadDto>();
                if (dto != null)
                    FillForm(dto);

                await ReloadListAsync();
                await Alert("OK", "PA-Maske wurde in den Pool verschoben.");
            }
            catch (Exception ex)
            {
                await Alert("Fehler (Pool)", ex.Message);
            }
        }

        /// <summary>
        /// Uses the session's display name, falls back to the user UUID, and uses an empty string
        /// when neither is set.
        /// </summary>
        private static string GetDefaultLastchecker()
        {
            if (!string.IsNullOrWhiteSpace(SessionState.DisplayName))
                return SessionState.DisplayName;

            return SessionState.UserUuid ?? string.Empty;
        }
    }
}
