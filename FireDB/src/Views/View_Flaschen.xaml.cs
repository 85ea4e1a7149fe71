/*
 * Manages breathing-air cylinders in a MAUI view. It loads all cylinders and PA devices from the
 * two data stores, turns each cylinder into a view model with a derived status, and shows a
 * filtered, searchable list. Scanning a barcode or picking a list entry loads one cylinder into a
 * form. The edit/save button moves between read-only, editing and saving, and `_isNew` chooses
 * create or update. `_current`, `_isEditing` and `_isNew` decide what save does and how the pool
 * button looks, and every save, delete or pool move ends by reloading the list from the stores.
 */
using FireDB.Client;
using FireDB.Helpers;
using FireDB.Models.AtemschutzModels;
using FireDB.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace FireDB.Views;

public partial class View_Flaschen : ContentView
{
    /// <summary>
    /// Supplies the alert dialogs and the API client for calls the stores do not cover: the
    /// Ortswehr list, barcode lookup, next id and the pool PATCH.
    /// </summary>
    private readonly MainPage _mainPage;

    private readonly IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto> _storePAGeraet;
    private readonly IDataStoreStringId<FlaschenReadDto, FlaschenCreateDto, FlaschenUpdateDto> _storeFlasche;

    /// <summary>
    /// `_items` is bound to the list and holds only the filtered subset. `_allItems` holds the full
    /// deduplicated and sorted set built by ReloadListAsync, and ApplyFilter rebuilds `_items` from
    /// it.
    /// </summary>
    private readonly ObservableCollection<FlascheVm> _items = new();
    private List<FlascheVm> _allItems = new();

    /// <summary>
    /// The record currently shown in the form, or null when the form is empty or a new cylinder is
    /// being entered. The update path copies its `zugewiesen_zu`, and UpdatePoolButton reads it.
    /// </summary>
    private FlaschenReadDto? _current;

    /// <summary>
    /// Together these choose the branch in BtnEditSave_Clicked. Not editing switches the form into
    /// edit mode. Editing with `_isNew` creates a record, and editing without it updates one.
    /// </summary>
    private bool _isEditing;
    private bool _isNew;


    /// <summary>
    /// Entry of the `ortswehr/` endpoint. `ortswehr_id` is read through FlexibleStringConverter and
    /// kept as a string, and saving parses it with `int.TryParse`, so a non-numeric id is saved as
    /// null.
    /// </summary>
    public sealed class OrtswehrReadDto
    {
        [System.Text.Json.Serialization.JsonConverter(typeof(FireDB.Models.AtemschutzModels.FlexibleStringConverter))]
        public string? ortswehr_id { get; set; }
        public string? ortswehr_name { get; set; }
    }
    private readonly ObservableCollection<OrtswehrReadDto> _ortswehren = new();
    private OrtswehrReadDto? _selectedOrtswehr;

    /// <summary>
    /// ApplyFilter casts the picker's SelectedIndex straight to this enum, so the picker entries
    /// must keep this order, with index 0 being Alle (no filtering).
    /// </summary>
    private enum StatusFilter
    {
        Alle,
        Konfiguriert,
        EinsatzbereitFahrzeug,
        EinsatzbereitPool,
        Verbraucht
    }

    public View_Flaschen(
        MainPage mainPage,
        IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto> storePAGeraet,
        IDataStoreStringId<FlaschenReadDto, FlaschenCreateDto, FlaschenUpdateDto> storeFlasche)
    {
        InitializeComponent();
        RespiratoryAccessUi.Apply(this);
        _mainPage = mainPage;

        _storePAGeraet = storePAGeraet;
        _storeFlasche = storeFlasche;

        ListDevices.ItemsSource = _items;
        PickerOrtswehr.ItemsSource = _ortswehren;

        // The Ortswehr list is loaded before the cylinder list because FillForm matches the picker
        // against `_ortswehren`; with an empty list the picker would stay unselected. Setting the
        // status picker to 0 raises its SelectedIndexChanged, which applies the filter.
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
    /// Turns blank input into null and trims everything else, e.g. "  300 " becomes "300" and "   "
    /// becomes null.
    /// </summary>
    private static string? NullIfEmpty(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();



    /// <summary>
    /// ID and barcode stay disabled in every mode: the id comes from the server or `next_id`, and
    /// the barcode from the scan. Only the check dates, checker, pressures, condition and Ortswehr
    /// are editable.
    /// </summary>
    private void SetFormEnabled(bool enabled)
    {
        EntryId.IsEnabled = false;
        EntryBarcode.IsEnabled = false;

        DpLastCheck.IsEnabled = enabled;
        EntryLastChecker.IsEnabled = enabled;
        DpNextCheck.IsEnabled = enabled;
        EntryPruefdruck.IsEnabled = enabled;
        EntryFuelldruck.IsEnabled = enabled;
        EntryZustand.IsEnabled = enabled;
        PickerOrtswehr.IsEnabled = enabled;
    }

    /// <summary>
    /// The button is visible whenever a cylinder with an id is loaded. It is disabled when
    /// AtemschutzStatusHelper.IsPool reports the cylinder's assignment as the pool already, and its
    /// text is reset on every call.
    /// </summary>
    private void UpdatePoolButton()
    {
        bool hasFlasche = _current != null && !string.IsNullOrWhiteSpace(_current.flasche_id);

        BtnSetActive.IsVisible = hasFlasche;

        bool isInPool = AtemschutzStatusHelper.IsPool(_current?.zugewiesen_zu);

        BtnSetActive.IsEnabled = hasFlasche && !isInPool;
        BtnSetActive.Text = "Pool";
    }

    /// <summary>
    /// Loads a record into the form and makes it `_current`. An unset (default) check date is shown
    /// as today, so saving that record afterwards writes today's date.
    /// </summary>
    private void FillForm(FlaschenReadDto d)
    {
        _current = d;

        EntryId.Text = d.flasche_id ?? string.Empty;
        EntryBarcode.Text = d.flaschebarcode ?? string.Empty;

        DpLastCheck.Date = d.flasche_lastcheck == default ? DateTime.Today : d.flasche_lastcheck;
        DpNextCheck.Date = d.flasche_nextcheck == default ? DateTime.Today : d.flasche_nextcheck;

        EntryLastChecker.Text = d.flasche_lastchecker ?? string.Empty;
        EntryPruefdruck.Text = d.flasche_pruefdruck ?? string.Empty;
        EntryFuelldruck.Text = d.flasche_fuelldruck ?? string.Empty;
        EntryZustand.Text = d.flasche_zustand ?? string.Empty;

        // Ortswehr-Dropdown
        if (d.ortswehr_id != null)
        {
            // Matches the picker entry by id string, ignoring case. The fallback tuple (null, -1)
            // makes a miss return -1 and clear the picker. For example, id 3 matches the entry
            // whose `ortswehr_id` is "3" at position 2, giving SelectedIndex 2.
            string dOwIdStr = d.ortswehr_id.ToString()!;
            int idx = _ortswehren.Select((ow, i) => (ow, i))
                .FirstOrDefault(t => string.Equals(t.ow.ortswehr_id?.ToString(), dOwIdStr, StringComparison.OrdinalIgnoreCase), (null!, -1)).i;
            PickerOrtswehr.SelectedIndex = idx >= 0 ? idx : -1;
        }
        else if (!string.IsNullOrWhiteSpace(d.ortswehr_name))
        {
            int idx = _ortswehren.Select((ow, i) => (ow, i))
                .FirstOrDefault(t => string.Equals(t.ow.ortswehr_name, d.ortswehr_name, StringComparison.OrdinalIgnoreCase), (null!, -1)).i;
            PickerOrtswehr.SelectedIndex = idx >= 0 ? idx : -1;
        }
        else
        {
            PickerOrtswehr.SelectedIndex = -1;
        }
        // Read back explicitly because the selection handler is not raised when the index does not
        // change, and the field must match what the picker shows.
        _selectedOrtswehr = PickerOrtswehr.SelectedItem as OrtswehrReadDto;

        UpdatePoolButton();
    }

    /// <summary>
    /// Returns to an empty read-only form. The scan entry is left untouched.
    /// </summary>
    private void ClearForm()
    {
        _current = null;

        EntryId.Text = string.Empty;
        EntryBarcode.Text = string.Empty;

        EntryLastChecker.Text = string.Empty;
        EntryPruefdruck.Text = string.Empty;
        EntryFuelldruck.Text = string.Empty;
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

    /// <summary>
    /// Loads only once: a non-empty list skips the request. After a failure the list stays empty
    /// and the next call tries again, and a null response adds nothing.
    /// </summary>
    private async Task EnsureOrtswehrLoadedAsync()
    {
        if (_ortswehren.Count > 0) return;

        try
        {
            var http = _mainPage.CreateApiClient();
            var resp = await http.GetFromJsonAsync<List<OrtswehrReadDto>>("ortswehr/");

            _ortswehren.Clear();
            foreach (var ow in resp ?? new List<OrtswehrReadDto>())
                _ortswehren.Add(ow);
        }
        catch (Exception ex)
        {
            await Alert("Fehler (Ortswehr)", ex.Message);
        }
    }

    private void PickerOrtswehr_SelectedIndexChanged(object? sender, EventArgs e)
    {
        _selectedOrtswehr = PickerOrtswehr.SelectedItem as OrtswehrReadDto;
    }


    /// <summary>
    /// Loads cylinders and PA devices, maps each cylinder id to the PA device it is configured in,
    /// and builds the view models. The status filter and search are then reapplied.
    /// </summary>
    private async Task ReloadListAsync()
    {
        try
        {
            var flaschen = (await _storeFlasche.GetAllAsync()).ToList();
            var pageraete = (await _storePAGeraet.GetAllAsync()).ToList();

            var flascheToPaMap = AtemschutzStatusHelper.BuildComponentToPaMap(
                pageraete,
                p => p.flasche_id);

            // Duplicate ids, compared ignoring case, keep their first record. Numeric ids sort
            // ascending and non-numeric ones go last via int.MaxValue, e.g. "10", "2", "A7"
            // becomes 2, 10, A7. The sort is stable, so non-numeric ids keep their fetch order.
            var sorted = flaschen
                .GroupBy(m => m.flasche_id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(m => int.TryParse(m.flasche_id, out var id) ? id : int.MaxValue)
                .ToList();

            _allItems = sorted.Select(d =>
            {
                // A null cylinder id is looked up under the empty key. Without a map entry the
                // cylinder counts as not configured.
                var configuredInPaId = flascheToPaMap.TryGetValue(d.flasche_id ?? string.Empty, out var paId)
                    ? paId
                    : null;
                return new FlascheVm(d, configuredInPaId);
            }).ToList();

            ApplyFilter();
            UpdatePoolButton();
        }
        catch (Exception ex)
        {
            await Alert("Fehler (Liste)", ex.Message);
        }
    }

    /// <summary>
    /// A negative picker index counts as Alle, which has no case in the switch and leaves the query
    /// unfiltered. The status cases follow the same precedence as the status labels in FlascheVm:
    /// inactive first, then configured, then vehicle versus pool. For example, an inactive
    /// configured cylinder appears only under Verbraucht.
    /// </summary>
    private void ApplyFilter()
    {
        var filter = (StatusFilter)(PickerFilterStatus.SelectedIndex >= 0 ? PickerFilterStatus.SelectedIndex : 0);
        var search = (EntryFilterSearch.Text ?? string.Empty).Trim().ToLowerInvariant();

        IEnumerable<FlascheVm> q = _allItems;

        switch (filter)
        {
            case StatusFilter.Konfiguriert:
                q = q.Where(vm => vm.IsConfigured && vm.aktiv);
                break;
            case StatusFilter.EinsatzbereitFahrzeug:
                q = q.Where(vm => vm.aktiv && !vm.IsConfigured && !AtemschutzStatusHelper.IsPool(vm.zugewiesen_zu));
                break;
            case StatusFilter.EinsatzbereitPool:
                q = q.Where(vm => vm.aktiv && !vm.IsConfigured && AtemschutzStatusHelper.IsPool(vm.zugewiesen_zu));
                break;
            case StatusFilter.Verbraucht:
                q = q.Where(vm => !vm.aktiv);
                break;
        }

        // Case-insensitive substring search over id, barcode, Ortswehr name and PA device id. For
        // example, "12" matches id "112" as well as a barcode containing "12".
        if (!string.IsNullOrWhiteSpace(search))
            q = q.Where(vm =>
                ((vm.flasche_id ?? string.Empty).ToLowerInvariant().Contains(search)) ||
                ((vm.flaschebarcode ?? string.Empty).ToLowerInvariant().Contains(search)) ||
                ((vm.ortswehr_name ?? string.Empty).ToLowerInvariant().Contains(search)) ||
                ((vm.configured_in_pageraet_id ?? string.Empty).ToLowerInvariant().Contains(search)));

        _items.Clear();
        foreach (var vm in q)
            _items.Add(vm);
    }

    private void PickerFilterStatus_SelectedIndexChanged(object? sender, EventArgs e)
    {
        ApplyFilter();
    }

    private void EntryFilterSearch_TextChanged(object? sender, TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    /// <summary>
    /// Changing the picker and the text already raises their handlers. The explicit call covers the
    /// case where neither value changed.
    /// </summary>
    private void BtnResetFilter_Clicked(object? sender, EventArgs e)
    {
        PickerFilterStatus.SelectedIndex = 0;
        EntryFilterSearch.Text = string.Empty;
        ApplyFilter();
    }

    /// <summary>
    /// Loads a cylinder read-only by barcode. A 404 arrives as HttpRequestException with StatusCode
    /// NotFound and shows "Nicht gefunden". A missing status code is treated as BadRequest and
    /// falls through to the generic error.
    /// </summary>
    private async Task LoadByBarcodeAsync(string barcode)
    {
        try
        {
            var http = _mainPage.CreateApiClient();
            var d = await http.GetFromJsonAsync<FlaschenReadDto>("flasche/barcode/" + Uri.EscapeDataString(barcode));
            if (d == null)
            {
                await Alert("Nicht gefunden", "Keine Flasche zu diesem Barcode.");
                return;
            }

            FillForm(d);
            _isEditing = false;
            _isNew = false;
            BtnEditSave.Text = "Bearbeiten";
            SetFormEnabled(false);
        }
        catch (HttpRequestException ex) when ((ex.StatusCode ?? HttpStatusCode.BadRequest) == HttpStatusCode.NotFound)
        {
            await Alert("Nicht gefunden", "Keine Flasche zu diesem Barcode.");
        }
        catch (Exception ex)
        {
            await Alert("Fehler (Barcode)", ex.Message);
        }
    }

    /// <summary>
    /// Blank scans are ignored. The scan text is not cleared, so BtnNew_Clicked can reuse it as the
    /// new barcode.
    /// </summary>
    private async void EntryScan_Completed(object sender, EventArgs e)
    {
        var code = EntryScan.Text?.Trim();
        if (string.IsNullOrWhiteSpace(code)) return;
        await LoadByBarcodeAsync(code);
    }

    /// <summary>
    /// Reloads the selected cylinder from the store so the form shows current data. If the store
    /// returns null or throws, the list snapshot in `Model` is shown instead.
    /// </summary>
    private async void ListDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection?.FirstOrDefault() is not FlascheVm sel) return;

        try
        {
            var fresh = await _storeFlasche.GetByIdAsync(sel.flasche_id ?? string.Empty);
            FillForm(fresh ?? sel.Model);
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

    /// <summary>
    /// A scanned barcode is required. If `next_id` fails the ID field stays empty; the create DTO
    /// carries no id in any case, so it only previews the number. `_current` is cleared so the form
    /// is treated as a new record.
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

            string nextIdText = string.Empty;
            try
            {
                var nextId = await http.GetFromJsonAsync<int>("flasche/next_id");
                nextIdText = nextId.ToString(CultureInfo.InvariantCulture);
            }
            catch { }

            EntryId.Text = nextIdText;
            EntryBarcode.Text = scanned;

            DpLastCheck.Date = DateTime.Today;
            DpNextCheck.Date = DateTime.Today;

            EntryLastChecker.Text = string.Empty;
            EntryPruefdruck.Text = string.Empty;
            EntryFuelldruck.Text = string.Empty;
            EntryZustand.Text = string.Empty;
            PickerOrtswehr.SelectedIndex = -1;
            _selectedOrtswehr = null;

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

    /// <summary>
    /// When not editing, the button only enters edit mode, and only if a barcode is loaded. When
    /// editing, it builds the DTO from the form and then creates or updates depending on `_isNew`.
    /// Afterwards the form returns to read-only and the list is reloaded.
    /// </summary>
    private async void BtnEditSave_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (_isEditing)
            {
                var idText = EntryId.Text?.Trim();

                var barcode = EntryBarcode.Text?.Trim();
                if (string.IsNullOrWhiteSpace(barcode))
                {
                    await Alert("Fehler", "Barcode fehlt.");
                    return;
                }

                // A picker date of null falls back to today. An Ortswehr id that does not parse as
                // int, or no selection at all, is sent as null while the name is still sent.
                var create = new FlaschenCreateDto
                {
                    flaschebarcode = barcode,
                    flasche_lastcheck = DpLastCheck.Date ?? DateTime.Today,
                    flasche_nextcheck = DpNextCheck.Date ?? DateTime.Today,
                    flasche_lastchecker = NullIfEmpty(EntryLastChecker.Text),
                    flasche_pruefdruck = NullIfEmpty(EntryPruefdruck.Text),
                    flasche_fuelldruck = NullIfEmpty(EntryFuelldruck.Text),
                    flasche_zustand = NullIfEmpty(EntryZustand.Text),
                    ortswehr_id = int.TryParse(_selectedOrtswehr?.ortswehr_id, out var owTmp) ? owTmp : (int?)null,
                    ortswehr_name = _selectedOrtswehr?.ortswehr_name,
                };

                // The form is refilled from the server's returned record. If that is null, the
                // entered values stay visible.
                if (_isNew)
                {
                    var created = await _storeFlasche.CreateAsync(create);
                    if (created != null)
                        FillForm(created);
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(idText))
                    {
                        await Alert("Fehler", "Ungültige oder fehlende ID.");
                        return;
                    }

                    // `zugewiesen_zu` is copied from the loaded record because the form does not
                    // edit it, so an update keeps the current assignment.
                    var update = new FlaschenUpdateDto
                    {
                        flasche_id = idText,
                        flaschebarcode = create.flaschebarcode,
                        flasche_lastcheck = create.flasche_lastcheck,
                        flasche_nextcheck = create.flasche_nextcheck,
                        flasche_lastchecker = create.flasche_lastchecker,
                        flasche_pruefdruck = create.flasche_pruefdruck,
                        flasche_fuelldruck = create.flasche_fuelldruck,
                        flasche_zustand = create.flasche_zustand,
                        ortswehr_id = create.ortswehr_id,
                        ortswehr_name = create.ortswehr_name,
                        zugewiesen_zu = _current?.zugewiesen_zu,
                    };

                    var updated = await _storeFlasche.UpdateAsync(idText, update);
                    if (updated != null)
                        FillForm(updated);
                }

                _isEditing = false;
                _isNew = false;
                BtnEditSave.Text = "Bearbeiten";
                SetFormEnabled(false);

                await ReloadListAsync();
            }
            else
            {
                if (string.IsNullOrWhiteSpace(EntryBarcode.Text))
                {
                    await Alert("Hinweis", "Keine Flasche geladen.");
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

    /// <summary>
    /// Needs a loaded id and explicit confirmation. If DeleteAsync returns false, a "not found"
    /// message is shown and the form is kept. On success the list is reloaded before the form is
    /// cleared.
    /// </summary>
    private async void BtnDelete_Clicked(object sender, EventArgs e)
    {
        var idText = EntryId.Text?.Trim();

        if (string.IsNullOrWhiteSpace(idText))
        {
            await Alert("Hinweis", "Keine Flasche geladen.");
            return;
        }

        var confirm = await Confirm("Löschen bestätigen", $"Flasche #{idText} wirklich dauerhaft löschen?", "Ja, löschen", "Abbrechen");
        if (!confirm)
            return;

        try
        {
            // The list selection is cleared first so no entry pointing at the removed record stays
            // selected.
            ListDevices.SelectedItem = null;

            var ok = await _storeFlasche.DeleteAsync(idText);
            if (!ok)
            {
                await Alert("Hinweis", "Flasche wurde nicht gefunden.");
                return;
            }

            await ReloadListAsync();
            ClearForm();

            await Alert("OK", "Flasche dauerhaft gelöscht.");
        }
        catch (Exception ex)
        {
            await Alert("Fehler (Löschen)", ex.Message);
        }
    }

    /// <summary>
    /// Sends a PATCH whose body asks to move the cylinder to the pool. A non-success status throws
    /// via EnsureSuccessStatusCode and is reported. The returned record is loaded, which disables
    /// the pool button once the cylinder is in the pool.
    /// </summary>
    private async void BtnSetActive_Clicked(object sender, EventArgs e)
    {
        var idText = EntryId.Text?.Trim();
        if (string.IsNullOrWhiteSpace(idText))
        {
            await Alert("Hinweis", "Keine Flasche geladen.");
            return;
        }

        try
        {
            var http = _mainPage.CreateApiClient();
            var resp = await http.PatchAsJsonAsync("flasche/" + Uri.EscapeDataString(idText), new { übernehmen = "pool" });
            resp.EnsureSuccessStatusCode();

            var updated = await resp.Content.ReadFromJsonAsync<FlaschenReadDto>();
            if (updated != null)
                FillForm(updated);

            await ReloadListAsync();
            await Alert("OK", "Flasche wurde in den Pool verschoben.");
        }
        catch (Exception ex)
        {
            await Alert("Fehler (Pool)", ex.Message);
        }

    }

    /// <summary>
    /// Wraps a record for the list and computes its status label and colour once, at construction.
    /// Precedence: inactive gives Verbraucht (red), configured in a PA device gives Konfiguriert
    /// (blue), not pool gives vehicle-ready and otherwise pool-ready (both green). A blank PA id is
    /// normalised to null.
    /// </summary>
    public sealed class FlascheVm
    {
        public FlaschenReadDto Model { get; }

        public FlascheVm(FlaschenReadDto model, string? configuredInPaId)
        {
            Model = model;
            configured_in_pageraet_id = string.IsNullOrWhiteSpace(configuredInPaId) ? null : configuredInPaId;
            IsConfigured = !string.IsNullOrWhiteSpace(configured_in_pageraet_id);

            if (!model.aktiv)
            {
                status_label = "Verbraucht";
                status_color = Colors.Red;
            }
            else if (IsConfigured)
            {
                status_label = "Konfiguriert";
                status_color = Color.FromArgb("#1976D2");
            }
            else if (!AtemschutzStatusHelper.IsPool(model.zugewiesen_zu))
            {
                status_label = "Einsatzbereit (Fzg)";
                status_color = Colors.Green;
            }
            else
            {
                status_label = "Einsatzbereit (Pool)";
                status_color = Colors.Green;
            }
        }

        public bool aktiv => Model.aktiv;
        public string? flasche_id => Model.flasche_id;
        public string? flaschebarcode => Model.flaschebarcode;
        public DateTime flasche_lastcheck => Model.flasche_lastcheck;
        public DateTime flasche_nextcheck => Model.flasche_nextcheck;
        public string? flasche_lastchecker => Model.flasche_lastchecker;
        public string? flasche_pruefdruck => Model.flasche_pruefdruck;
        public string? flasche_fuelldruck => Model.flasche_fuelldruck;
        public string? flasche_zustand => Model.flasche_zustand;
        public int? ortswehr_id => Model.ortswehr_id;
        public string? ortswehr_name => Model.ortswehr_name;
        /// <summary>
        /// Filtering uses the helper-normalised assignment. The display text shows "Pool",
        /// otherwise the vehicle type, otherwise the raw assignment, otherwise an empty string.
        /// </summary>
        public string? zugewiesen_zu => AtemschutzStatusHelper.NormalizeAssignment(Model.zugewiesen_zu);
        public string? zugewiesen_zu_display => AtemschutzStatusHelper.IsPool(Model.zugewiesen_zu) ? "Pool" : (!string.IsNullOrWhiteSpace(Model.fahrzeug_typ) ? Model.fahrzeug_typ : (Model.zugewiesen_zu ?? string.Empty));

        public bool IsConfigured { get; }
        public string? configured_in_pageraet_id { get; }
        public bool HasConfiguredInPAGeraet => !string.IsNullOrWhiteSpace(configured_in_pageraet_id);
        /// <summary>
        /// For example, PA device id "5" gives "(PA-Gerät 5)", and no device gives an empty string.
        /// </summary>
        public string configured_in_pageraet_text => HasConfiguredInPAGeraet ? $"(PA-Gerät {configured_in_pageraet_id})" : string.Empty;
        public string status_label { get; }
        public Color status_color { get; }
    }
}
