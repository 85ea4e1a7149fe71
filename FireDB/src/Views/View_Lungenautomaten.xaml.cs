/*
 * Shows a filterable list of lungenautomat records next to a detail form, and lets the user scan,
 * create, edit, delete or move a record to the pool. On load, the Ortswehr list is fetched from
 * the API. ReloadListAsync then pulls all lungenautomat and PA-Gerät records, links each
 * lungenautomat to the PA-Gerät that references it, and keeps the result in _allItems. ApplyFilter
 * copies the matching subset into the bound _items collection. Selecting a row or scanning a
 * barcode fills the form through FillForm, which sets _current. _isEditing and _isNew decide
 * whether the main button unlocks the form, creates or updates. Every successful write path
 * reloads the list afterwards.
 */
using FireDB.Helpers;
using FireDB.Models.AtemschutzModels;
using FireDB.Services;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using MAUI = Microsoft.Maui.Controls;

namespace FireDB.Views;

public partial class View_Lungenautomaten : MAUI.ContentView
{
    /// <summary>
    /// ApplyFilter casts the picker's selected index straight to this enum, so the item order in
    /// PickerFilterStatus must match these numbers.
    /// </summary>
    private enum StatusFilter
    {
        Alle = 0,
        Konfiguriert = 1,
        EinsatzbereitPool = 2,
        Verbraucht = 3
    }

    /// <summary>
    /// Row view model for the list. It passes most values through from the DTO and adds a status
    /// label and colour, computed once at construction from aktiv and from whether a PA-Gerät id
    /// was supplied.
    /// </summary>
    public sealed class LAutoVm
    {
        public LungenautomatenReadDto Model { get; }

        public string? lungenautomat_id => Model.lungenautomat_id;
        public string? lungenautomatbarcode => Model.lungenautomatbarcode;
        public DateTime lungenautomat_lastcheck => Model.lungenautomat_lastcheck;
        public DateTime lungenautomat_nextcheck => Model.lungenautomat_nextcheck;
        public string? lungenautomat_lastchecker => Model.lungenautomat_lastchecker;
        public string? lungenautomat_pruefdruck => Model.lungenautomat_pruefdruck;
        public string? lungenautomat_zustand => Model.lungenautomat_zustand;
        public int? ortswehr_id => Model.ortswehr_id;
        public string? ortswehr_name => Model.ortswehr_name;
        public bool aktiv => Model.aktiv;
        /// <summary>
        /// Passed through AtemschutzStatusHelper.NormalizeAssignment on every read rather than
        /// stored.
        /// </summary>
        public string? zugewiesen_zu => AtemschutzStatusHelper.NormalizeAssignment(Model.zugewiesen_zu);

        public bool IsConfigured { get; }
        public string? configured_in_pageraet_id { get; }
        public bool HasConfiguredInPAGeraet => !string.IsNullOrWhiteSpace(configured_in_pageraet_id);
        /// <summary>
        /// Empty when not configured, so the bound label shows nothing; for PA-Gerät id 12 it reads
        /// "(PA-Gerät 12)".
        /// </summary>
        public string configured_in_pageraet_text => HasConfiguredInPAGeraet ? $"(PA-Gerät {configured_in_pageraet_id})" : string.Empty;

        public string status_label { get; }
        public Microsoft.Maui.Graphics.Color status_color { get; }

        public LAutoVm(LungenautomatenReadDto model, string? configuredInPaId)
        {
            Model = model;
            // Blank or whitespace ids are stored as null so that IsConfigured and
            // HasConfiguredInPAGeraet always agree.
            configured_in_pageraet_id = string.IsNullOrWhiteSpace(configuredInPaId) ? null : configuredInPaId;
            IsConfigured = !string.IsNullOrWhiteSpace(configured_in_pageraet_id);

            // Inactive takes precedence over configured: an inactive device still referenced by a
            // PA-Gerät is labelled Verbraucht, which matches the Verbraucht filter that checks
            // only aktiv.
            if (!model.aktiv)
            {
                status_label = "Verbraucht";
                status_color = Microsoft.Maui.Graphics.Colors.Red;
            }
            else if (IsConfigured)
            {
                status_label = "Konfiguriert";
                status_color = Microsoft.Maui.Graphics.Color.FromArgb("#1976D2");
            }
            else
            {
                status_label = "Einsatzbereit (Pool)";
                status_color = Microsoft.Maui.Graphics.Colors.Green;
            }
        }
    }

    /// <summary>
    /// Local shape for the ortswehr endpoint; ortswehr_id is kept as a string and parsed back to
    /// int only when building save DTOs.
    /// </summary>
    public sealed class OrtswehrReadDto
    {
        [System.Text.Json.Serialization.JsonConverter(typeof(FireDB.Models.AtemschutzModels.FlexibleStringConverter))]
        public string? ortswehr_id { get; set; }
        public string? ortswehr_name { get; set; }
    }

    /// <summary>
    /// Supplies the API client factory and hosts the alert and confirm dialogs.
    /// </summary>
    private readonly MainPage _mainPage;

    // --- Storage ---
    private readonly IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto> _storePAGeraet;
    private readonly IDataStoreStringId<LungenautomatenReadDto, LungenautomatenCreateDto, LungenautomatenUpdateDto> _storeLungenautomat;

    // --- State ---
    private LungenautomatenReadDto? _current;
    /// <summary>
    /// When _isEditing is true, the form is unlocked and the main button saves; _isNew then chooses
    /// CreateAsync over UpdateAsync. Both flags are reset together after a save, scan, selection or
    /// ClearForm.
    /// </summary>
    private bool _isEditing;
    private bool _isNew;

    /// <summary>
    /// _allItems holds the last loaded, deduplicated set; _items is the bound view that ApplyFilter
    /// rebuilds without reloading.
    /// </summary>
    private readonly ObservableCollection<LAutoVm> _items = new();
    private List<LAutoVm> _allItems = new();

    private readonly ObservableCollection<OrtswehrReadDto> _ortswehren = new();
    /// <summary>
    /// Mirrors PickerOrtswehr.SelectedItem and is read when building the save DTO.
    /// </summary>
    private OrtswehrReadDto? _selectedOrtswehr;

    public View_Lungenautomaten(
        MainPage mainPage,
        IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto> storePAGeraet,
        IDataStoreStringId<LungenautomatenReadDto, LungenautomatenCreateDto, LungenautomatenUpdateDto> storeLungenautomat)
    {
        InitializeComponent();
        RespiratoryAccessUi.Apply(this);

        _mainPage = mainPage;
        _storePAGeraet = storePAGeraet;
        _storeLungenautomat = storeLungenautomat;

        ListDevices.ItemsSource = _items;
        PickerOrtswehr.ItemsSource = _ortswehren;

        // Runs on each Loaded event. The short delay comes before focusing the scan entry.
        // Ortswehren load before the list so later FillForm calls can resolve picker indices. The
        // status picker defaults to Alle (index 0) only if nothing is selected yet, and setting it
        // fires ApplyFilter through its handler.
        Loaded += async (_, __) =>
        {
            await Task.Delay(50);
            EntryScan.Focus();
            await EnsureOrtswehrLoadedAsync();
            await ReloadListAsync();
            if (PickerFilterStatus.SelectedIndex < 0)
                PickerFilterStatus.SelectedIndex = 0;
        };
    }

    private Task Alert(string title, string msg, string cancel = "OK")
        => _mainPage.DisplayAlert(title, msg, cancel);

    private Task<bool> Confirm(string title, string msg, string accept, string cancel)
        => _mainPage.DisplayAlert(title, msg, accept, cancel);

    /// <summary>
    /// Example: "  5 bar " becomes "5 bar" and "   " becomes null, so blank optional fields are
    /// sent as null.
    /// </summary>
    private static string? NullIfEmpty(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // ------------------------------------------------------------------------
    // UI → Form
    // ------------------------------------------------------------------------
    private void SetFormEnabled(bool enabled)
    {
        // Id and barcode stay read-only in every mode; new records get them from the next_id
        // lookup and the scan entry instead.
        EntryId.IsEnabled = false;
        EntryBarcode.IsEnabled = false;

        DpLastCheck.IsEnabled = enabled;
        EntryLastChecker.IsEnabled = enabled;
        DpNextCheck.IsEnabled = enabled;
        EntryPruefdruck.IsEnabled = enabled;
        EntryZustand.IsEnabled = enabled;
        PickerOrtswehr.IsEnabled = enabled;
    }

    private void UpdatePoolButton()
    {
        // The Pool button is shown only for a record with an id, and is disabled when
        // AtemschutzStatusHelper.IsPool accepts its assignment. The null-forgiving access is
        // reached only when hasCurrent is true, because && short-circuits.
        bool hasCurrent = _current != null && !string.IsNullOrWhiteSpace(_current.lungenautomat_id);
        BtnSetActive.IsVisible = hasCurrent;
        BtnSetActive.IsEnabled = hasCurrent && !AtemschutzStatusHelper.IsPool(_current!.zugewiesen_zu);
        BtnSetActive.Text = "Pool";
    }

    private void FillForm(LungenautomatenReadDto d)
    {
        _current = d;

        EntryId.Text = d.lungenautomat_id ?? string.Empty;
        EntryBarcode.Text = d.lungenautomatbarcode ?? string.Empty;

        // A default DateTime from the server is shown as today instead.
        DpLastCheck.Date = d.lungenautomat_lastcheck == default ? DateTime.Today : d.lungenautomat_lastcheck;
        DpNextCheck.Date = d.lungenautomat_nextcheck == default ? DateTime.Today : d.lungenautomat_nextcheck;
        EntryLastChecker.Text = d.lungenautomat_lastchecker ?? string.Empty;
        EntryPruefdruck.Text = d.lungenautomat_pruefdruck ?? string.Empty;
        EntryZustand.Text = d.lungenautomat_zustand ?? string.Empty;

        // The picker is matched by id first, then by name; a value matching no loaded Ortswehr
        // leaves the picker empty. Example: ortswehr_id 3 is compared as the string "3" against
        // each entry's ortswehr_id, ignoring case.
        if (d.ortswehr_id.HasValue)
        {
            var dOwIdStr = d.ortswehr_id.ToString();
            // The (null!, -1) fallback makes .i equal -1 when no entry matches, which the next
            // line turns into an empty selection.
            var owIdx = _ortswehren
                .Select((ow, i) => (ow, i))
                .FirstOrDefault(t => string.Equals(t.ow.ortswehr_id?.ToString(), dOwIdStr, StringComparison.OrdinalIgnoreCase), (null!, -1))
                .i;
            PickerOrtswehr.SelectedIndex = owIdx >= 0 ? owIdx : -1;
        }
        else if (!string.IsNullOrWhiteSpace(d.ortswehr_name))
        {
            var owIdx = _ortswehren
                .Select((ow, i) => (ow, i))
                .FirstOrDefault(t => string.Equals(t.ow.ortswehr_name, d.ortswehr_name, StringComparison.OrdinalIgnoreCase), (null!, -1))
                .i;
            PickerOrtswehr.SelectedIndex = owIdx >= 0 ? owIdx : -1;
        }
        else
        {
            PickerOrtswehr.SelectedIndex = -1;
        }

        // Read back from the picker so _selectedOrtswehr matches whatever index was just set,
        // including -1.
        _selectedOrtswehr = PickerOrtswehr.SelectedItem as OrtswehrReadDto;
        UpdatePoolButton();
    }

    private void ClearForm()
    {
        _current = null;
        EntryId.Text = string.Empty;
        EntryBarcode.Text = string.Empty;
        EntryLastChecker.Text = string.Empty;
        EntryPruefdruck.Text = string.Empty;
        EntryZustand.Text = string.Empty;
        PickerOrtswehr.SelectedIndex = -1;
        _selectedOrtswehr = null;
        DpLastCheck.Date = DateTime.Today;
        DpNextCheck.Date = DateTime.Today;

        _isEditing = false;
        _isNew = false;
        BtnEditSave.Text = "Bearbeiten";
        SetFormEnabled(false);
        UpdatePoolButton();
    }

    private async Task EnsureOrtswehrLoadedAsync()
    {
        // Loads only while the collection is empty, so an empty result or a failed request is
        // retried on the next Loaded event.
        if (_ortswehren.Count > 0) return;

        try
        {
            var http = _mainPage.CreateApiClient();
            var list = await http.GetFromJsonAsync<List<OrtswehrReadDto>>("ortswehr/");
            // A null JSON body is treated as an empty list.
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

    // ------------------------------------------------------------------------
    // Liste laden
    // ------------------------------------------------------------------------
    private async Task ReloadListAsync()
    {
        try
        {
            var geraete = (await _storeLungenautomat.GetAllAsync()).ToList();
            var paGeraete = (await _storePAGeraet.GetAllAsync()).ToList();
            // Maps a lungenautomat id to the id of the PA-Gerät that references it, built by
            // AtemschutzStatusHelper from each PA-Gerät's lungenautomat_id.
            var lungenautomatToPaMap = AtemschutzStatusHelper.BuildComponentToPaMap(paGeraete, p => p.lungenautomat_id);

            // Records with duplicate ids (compared ignoring case) keep only the first one
            // returned. Ids that parse as integers sort numerically, so "2" comes before "10";
            // non-numeric or null ids sort last via int.MaxValue. A null id is looked up in the
            // map as the empty string.
            _allItems = geraete
                .GroupBy(x => x.lungenautomat_id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(m => int.TryParse(m.lungenautomat_id, out var id) ? id : int.MaxValue)
                .Select(d => new LAutoVm(d, lungenautomatToPaMap.TryGetValue(d.lungenautomat_id ?? string.Empty, out var paId) ? paId : null))
                .ToList();

            // Reapplies the current status filter and search text to the fresh data.
            ApplyFilter();
            UpdatePoolButton();
        }
        catch (Exception ex)
        {
            await Alert("Fehler (Liste)", ex.Message);
        }
    }

    private void ApplyFilter()
    {
        // No selection (-1) falls back to Alle.
        var status = (StatusFilter)(PickerFilterStatus.SelectedIndex >= 0 ? PickerFilterStatus.SelectedIndex : (int)StatusFilter.Alle);
        // Search is a case-insensitive substring match over id, barcode, Ortswehr name and
        // configured PA-Gerät id; for example, "ab" matches barcode "XAB12".
        var q = (EntryFilterSearch.Text ?? string.Empty).Trim().ToLowerInvariant();

        var src = (IEnumerable<LAutoVm>)_allItems;

        // These branches mirror the LAutoVm status rules: Konfiguriert and Pool both require
        // aktiv, and Verbraucht is any inactive device.
        src = status switch
        {
            StatusFilter.Konfiguriert => src.Where(vm => vm.aktiv && vm.IsConfigured),
            StatusFilter.EinsatzbereitPool => src.Where(vm => vm.aktiv && !vm.IsConfigured),
            StatusFilter.Verbraucht => src.Where(vm => !vm.aktiv),
            _ => src
        };

        if (!string.IsNullOrWhiteSpace(q))
        {
            src = src.Where(vm =>
                (vm.lungenautomat_id ?? string.Empty).ToLowerInvariant().Contains(q) ||
                (vm.lungenautomatbarcode ?? string.Empty).ToLowerInvariant().Contains(q) ||
                (vm.ortswehr_name ?? string.Empty).ToLowerInvariant().Contains(q) ||
                (vm.configured_in_pageraet_id ?? string.Empty).ToLowerInvariant().Contains(q));
        }

        // Rebuilt item by item so the bound list updates in place.
        _items.Clear();
        foreach (var vm in src)
            _items.Add(vm);
    }

    private void PickerFilterStatus_SelectedIndexChanged(object sender, EventArgs e) => ApplyFilter();

    private void EntryFilterSearch_TextChanged(object sender, MAUI.TextChangedEventArgs e) => ApplyFilter();

    private void BtnResetFilter_Clicked(object sender, EventArgs e)
    {
        // Setting the index and text may already trigger ApplyFilter through their handlers; the
        // explicit call still refreshes when neither value changed.
        PickerFilterStatus.SelectedIndex = (int)StatusFilter.Alle;
        EntryFilterSearch.Text = string.Empty;
        ApplyFilter();
    }

    // ------------------------------------------------------------------------
    // Scan-Flow: Barcode → GET by barcode
    // ------------------------------------------------------------------------
    private async Task LoadByBarcodeAsync(string barcode)
    {
        try
        {
            var http = _mainPage.CreateApiClient();
            // The barcode is URL-escaped so characters such as '/' or spaces stay within one path
            // segment.
            var resp = await http.GetFromJsonAsync<LungenautomatenReadDto>($"lungenautomat/barcode/{Uri.EscapeDataString(barcode)}");

            // A null body is reported the same way as a 404.
            if (resp is null)
            {
                await Alert("Nicht gefunden", "Kein Lungenautomat zu diesem Barcode.");
                return;
            }

            // A scanned record always opens read-only, discarding any edit in progress.
            FillForm(resp);
            _isEditing = false;
            _isNew = false;
            BtnEditSave.Text = "Bearbeiten";
            SetFormEnabled(false);
        }
        catch (HttpRequestException httpEx) when (httpEx.StatusCode == HttpStatusCode.NotFound)
        {
            // A 404 is reported as not found rather than as a generic error.
            await Alert("Nicht gefunden", "Kein Lungenautomat zu diesem Barcode.");
        }
        catch (Exception ex)
        {
            await Alert("Fehler (Barcode)", ex.Message);
        }
    }

    private async void EntryScan_Completed(object sender, EventArgs e)
    {
        var barcode = EntryScan.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(barcode))
            await LoadByBarcodeAsync(barcode);
    }

    // ------------------------------------------------------------------------
    // Selection
    // ------------------------------------------------------------------------
    private async void ListDevices_SelectionChanged(object sender, MAUI.SelectionChangedEventArgs e)
    {
        // Only the first selected item is used; a cleared selection yields null and is ignored.
        var sel = e.CurrentSelection?.FirstOrDefault() as LAutoVm;
        if (sel is null) return;

        try
        {
            // Prefers fresh detail from the store; a null result or any exception falls back to
            // the list snapshot, so the form is still filled.
            var detail = await _storeLungenautomat.GetByIdAsync(sel.lungenautomat_id ?? string.Empty);
            FillForm(detail ?? sel.Model);
        }
        catch
        {
            FillForm(sel.Model);
        }

        _isEditing = false;
        _isNew = false;
        BtnEditSave.Text = "Bearbeiten";
        SetFormEnabled(false);
    }

    // ------------------------------------------------------------------------
    // Neu/Bearbeiten/Löschen
    // ------------------------------------------------------------------------
    private async void BtnNew_Clicked(object sender, EventArgs e)
    {
        var scannedBarcode = EntryScan.Text?.Trim();

        // A new record needs a scanned barcode, because the barcode field is read-only in the
        // form.
        if (string.IsNullOrWhiteSpace(scannedBarcode))
        {
            await Alert("Hinweis", "Bitte zuerst einen Barcode scannen.");
            return;
        }

        try
        {
            var http = _mainPage.CreateApiClient();

            var nextIdText = string.Empty;
            // A failed next_id request is swallowed and leaves the id field empty; the create path
            // never reads that field.
            try
            {
                var next = await http.GetFromJsonAsync<int>("lungenautomat/next_id");
                nextIdText = next.ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                // optional: Nummernkreis-Endpunkt nicht kritisch
            }

            EntryId.Text = nextIdText;
            EntryBarcode.Text = scannedBarcode;

            DpLastCheck.Date = DateTime.Today;
            DpNextCheck.Date = DateTime.Today;
            EntryLastChecker.Text = string.Empty;
            EntryPruefdruck.Text = string.Empty;
            EntryZustand.Text = string.Empty;
            PickerOrtswehr.SelectedIndex = -1;
            _selectedOrtswehr = null;

            // _current is cleared so the form is no longer tied to the previously shown record.
            _current = null;
            _isNew = true;
            _isEditing = true;

            BtnEditSave.Text = "Speichern";
            SetFormEnabled(true);
        }
        catch (Exception ex)
        {
            await Alert("Fehler (Neu)", ex.Message);
        }
    }

    private async void BtnEditSave_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (_isEditing)
            {
                // The id is only needed by the update branch; the create branch lets the store
                // assign it.
                var id = EntryId.Text?.Trim();           // für Update (ID bleibt text)
                var barcode = EntryBarcode.Text?.Trim();

                if (string.IsNullOrWhiteSpace(barcode))
                {
                    await Alert("Fehler", "Barcode fehlt.");
                    return;
                }

                // One create DTO is built for both paths, and the update DTO copies its fields.
                // Unset dates become today. An Ortswehr id that does not parse as int is sent as
                // null while its name is still sent.
                var dtoIn = new LungenautomatenCreateDto
                {
                    lungenautomatbarcode = barcode!,
                    lungenautomat_lastcheck = DpLastCheck.Date ?? DateTime.Today,
                    lungenautomat_nextcheck = DpNextCheck.Date ?? DateTime.Today,
                    lungenautomat_lastchecker = NullIfEmpty(EntryLastChecker.Text),
                    lungenautomat_pruefdruck = NullIfEmpty(EntryPruefdruck.Text),
                    lungenautomat_zustand = NullIfEmpty(EntryZustand.Text),
                    ortswehr_id = int.TryParse(_selectedOrtswehr?.ortswehr_id, out var owId) ? owId : null,
                    ortswehr_name = _selectedOrtswehr?.ortswehr_name
                };

                if (_isNew)
                {
                    var created = await _storeLungenautomat.CreateAsync(dtoIn);
                    // A null result leaves the form as typed; the list reload below still runs.
                    if (created != null) FillForm(created);
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        await Alert("Fehler", "Ungültige oder fehlende ID.");
                        return;
                    }

                    // zugewiesen_zu comes from the last loaded record, not from the form, so an
                    // edit resends the assignment that was loaded.
                    var update = new LungenautomatenUpdateDto
                    {
                        lungenautomat_id = id!,
                        lungenautomatbarcode = dtoIn.lungenautomatbarcode,
                        lungenautomat_lastcheck = dtoIn.lungenautomat_lastcheck,
                        lungenautomat_nextcheck = dtoIn.lungenautomat_nextcheck,
                        lungenautomat_lastchecker = dtoIn.lungenautomat_lastchecker,
                        lungenautomat_pruefdruck = dtoIn.lungenautomat_pruefdruck,
                        lungenautomat_zustand = dtoIn.lungenautomat_zustand,
                        ortswehr_id = dtoIn.ortswehr_id,
                        ortswehr_name = dtoIn.ortswehr_name,
                        zugewiesen_zu = _current?.zugewiesen_zu
                    };

                    var updated = await _storeLungenautomat.UpdateAsync(id!, update);
                    if (updated != null) FillForm(updated);
                }

                // Read-only mode is restored before reloading, so a reload failure, which only
                // shows an alert, still leaves a consistent form.
                _isEditing = false;
                _isNew = false;
                BtnEditSave.Text = "Bearbeiten";
                SetFormEnabled(false);

                await ReloadListAsync();
            }
            else
            {
                // Editing needs a loaded record, judged by the barcode field because both scan and
                // selection fill it.
                if (string.IsNullOrWhiteSpace(EntryBarcode.Text))
                {
                    await Alert("Hinweis", "Kein Lungenautomat geladen.");
                    return;
                }

                _isEditing = true;
                BtnEditSave.Text = "Speichern";
                SetFormEnabled(true);
            }
        }
        catch (Exception ex)
        {
            await Alert("Fehler (Speichern)", ex.Message);
        }
    }

    private async void BtnDelete_Clicked(object sender, EventArgs e)
    {
        var idText = EntryId.Text?.Trim();
        if (string.IsNullOrWhiteSpace(idText))
        {
            await Alert("Hinweis", "Kein Lungenautomat geladen.");
            return;
        }

        var ok = await Confirm("Löschen bestätigen", $"Gerät #{idText} wirklich löschen?", "Ja, löschen", "Abbrechen");
        if (!ok) return;

        try
        {
            // False from DeleteAsync is treated as not found, and the form keeps its contents.
            var deleted = await _storeLungenautomat.DeleteAsync(idText);
            if (!deleted)
            {
                await Alert("Hinweis", "Gerät wurde nicht gefunden.");
                return;
            }

            // The list is reloaded before the form is cleared; ClearForm also resets the edit
            // state and hides the Pool button.
            await ReloadListAsync();
            ClearForm();
            await Alert("OK", "Gerät gelöscht.");
        }
        catch (Exception ex)
        {
            await Alert("Fehler (Löschen)", ex.Message);
        }
    }

    // ------------------------------------------------------------------------
    // Pool
    // ------------------------------------------------------------------------
    private async void BtnSetActive_Clicked(object sender, EventArgs e)
    {
        // Uses the id shown in the form, so this works the same for a record loaded by scan or by
        // list selection.
        var id = EntryId.Text?.Trim();
        if (string.IsNullOrWhiteSpace(id))
        {
            await Alert("Hinweis", "Kein Lungenautomat geladen.");
            return;
        }
        try
        {
            var http = _mainPage.CreateApiClient();

            // The PATCH body carries only a status field; the server's response body is then taken
            // as the updated record.
            var patch = new { status = "pool" };

            var resp = await http.PatchAsJsonAsync($"lungenautomat/{Uri.EscapeDataString(id!)}", patch);
            // A non-success status code throws here and ends up in the Pool error alert, skipping
            // the reload.
            resp.EnsureSuccessStatusCode();

            var updated = await resp.Content.ReadFromJsonAsync<LungenautomatenReadDto>();
            if (updated != null)
                FillForm(updated);

            await ReloadListAsync();
            await Alert("OK", "Lungenautomat wurde in den Pool verschoben.");
        }
        catch (Exception ex)
        {
            await Alert("Fehler (Pool)", ex.Message);
        }
    }
}
