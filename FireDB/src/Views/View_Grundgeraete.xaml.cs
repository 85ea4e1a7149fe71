/*
 * Manages base units in a MAUI view: a filterable list, a detail form, and create, update, delete
 * and move-to-pool actions against the stores and the HTTP API. Loading fetches the Ortswehr list
 * first and then the unit list, because FillForm picks the Ortswehr by searching that list. A scan
 * or a list selection calls FillForm, which sets _current. BtnEditSave toggles between view and
 * edit mode through _isEditing, and _isNew chooses create over update. Every successful write
 * calls ReloadListAsync, which rebuilds _allItems, and ApplyFilter then refills the bound _items.
 */
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Models.AtemschutzModels;
using FireDB.Services;
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace FireDB.Views;

public partial class View_Grundgeraete : ContentView
{
    private readonly MainPage _mainPage;
    /// <summary>
    /// Only read in ReloadListAsync, to learn which PA device holds each base unit.
    /// </summary>
    private readonly IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto> _storePAGeraet;
    /// <summary>
    /// Used for the list, loading by id, create, update and delete; barcode lookup, next id and the
    /// pool patch go through the raw API client instead.
    /// </summary>
    private readonly IDataStoreStringId<GrundgeraeteReadDto, GrundgeraeteCreateDto, GrundgeraeteUpdateDto> _storeGrundgeraet;

    /// <summary>
    /// The record last shown in the form, or null for a new or cleared form; UpdatePoolButton reads
    /// it, and updates copy its zugewiesen_zu.
    /// </summary>
    private GrundgeraeteReadDto? _current;
    /// <summary>
    /// True while the form is editable, so that the next BtnEditSave click saves instead of
    /// entering edit mode.
    /// </summary>
    private bool _isEditing;
    private bool _isNew;

    /// <summary>
    /// _items is bound to the list control; _allItems holds the full deduplicated set from which
    /// ApplyFilter rebuilds _items.
    /// </summary>
    private readonly ObservableCollection<GrundVm> _items = new();
    private List<GrundVm> _allItems = new();
    /// <summary>
    /// ApplyFilter casts the picker's SelectedIndex to this enum, so the member order must match
    /// the order of the picker's items.
    /// </summary>
    private enum StatusFilter
    {
        Alle,
        Konfiguriert,
        EinsatzbereitPool,
        Verbraucht
    }

    private readonly ObservableCollection<OrtswehrReadDto> _ortswehren = new();
    private OrtswehrReadDto? _selectedOrtswehr;

    public View_Grundgeraete(
        MainPage mainPage,
        IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto> storePAGeraet,
        IDataStoreStringId<GrundgeraeteReadDto, GrundgeraeteCreateDto, GrundgeraeteUpdateDto> storeGrundgeraet)
    {
        InitializeComponent();
        RespiratoryAccessUi.Apply(this);

        _mainPage = mainPage;
        _storePAGeraet = storePAGeraet;
        _storeGrundgeraet = storeGrundgeraet;

        ListDevices.ItemsSource = _items;
        PickerOrtswehr.ItemsSource = _ortswehren;

        // The short delay lets the view settle before focusing the scan field. Ortswehr data loads
        // before the list. Setting the filter index to 0 raises SelectedIndexChanged, which runs
        // ApplyFilter again.
        Loaded += async (_, __) =>
        {
            await Task.Delay(50);
            EntryScan.Focus();
            await EnsureOrtswehrLoadedAsync();
            await ReloadListAsync();
            if (PickerFilterStatus.SelectedIndex < 0)
            {
                PickerFilterStatus.SelectedIndex = 0;
            }
        };
}

private Task Alert(string title, string msg, string cancel = "OK")
    => _mainPage.DisplayAlert(title, msg, cancel);

private Task<bool> Confirm(string title, string msg, string accept, string cancel)
    => _mainPage.DisplayAlert(title, msg, accept, cancel);

/// <summary>
/// For example, "  abc " gives "abc", and "   " gives null, so blank fields are sent as null.
/// </summary>
private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

private void SetFormEnabled(bool enabled)
{
    // ID and barcode stay read-only in both modes; they are filled only by a scan, BtnNew or
    // server data.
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
    // The button is shown once a record with an id is loaded, and enabled only if that record is
    // not already in the pool.
    var hasSelection = _current != null && !string.IsNullOrWhiteSpace(_current.grundgeraet_id);
    BtnSetActive.IsVisible = hasSelection;
    BtnSetActive.IsEnabled = hasSelection && !AtemschutzStatusHelper.IsPool(_current?.zugewiesen_zu);
    BtnSetActive.Text = "Pool";
}

private void FillForm(GrundgeraeteReadDto d)
{
    _current = d;

    EntryId.Text = d.grundgeraet_id ?? string.Empty;
    EntryBarcode.Text = d.grundgeraetbarcode ?? string.Empty;

    // An unset DateTime (year 1) is shown as today instead.
    DpLastCheck.Date = d.grundgeraet_lastcheck == default ? DateTime.Today : d.grundgeraet_lastcheck;
    DpNextCheck.Date = d.grundgeraet_nextcheck == default ? DateTime.Today : d.grundgeraet_nextcheck;

    EntryLastChecker.Text = d.grundgeraet_lastchecker ?? string.Empty;
    EntryPruefdruck.Text = d.grundgeraet_pruefdruck ?? string.Empty;
    EntryZustand.Text = d.grundgeraet_zustand ?? string.Empty;

    // The record's id is an int? while the picker list holds string ids, so both sides are
    // compared as strings: id 3 becomes "3" and matches an entry whose id is "3". The name is
    // tried only when the id is null, and no match leaves the picker empty.
    if (d.ortswehr_id.HasValue)
    {
        var dOwIdStr = d.ortswehr_id.ToString();
        // The FirstOrDefault overload with a default value returns (null, -1) when nothing
        // matches, so the index can be checked directly.
        var match = _ortswehren
            .Select((ow, i) => (ow, i))
            .FirstOrDefault(t => string.Equals(t.ow.ortswehr_id?.ToString(), dOwIdStr, StringComparison.OrdinalIgnoreCase), (null!, -1));

        PickerOrtswehr.SelectedIndex = match.i >= 0 ? match.i : -1;
    }
    else if (!string.IsNullOrWhiteSpace(d.ortswehr_name))
    {
        var idxByName = _ortswehren
            .Select((ow, i) => (ow, i))
            .FirstOrDefault(t => string.Equals(t.ow.ortswehr_name, d.ortswehr_name, StringComparison.OrdinalIgnoreCase), (null!, -1));

        PickerOrtswehr.SelectedIndex = idxByName.i >= 0 ? idxByName.i : -1;
    }
    else
    {
        PickerOrtswehr.SelectedIndex = -1;
    }

    // Read back from the picker, because assigning an unchanged SelectedIndex raises no
    // SelectedIndexChanged event to sync it.
    _selectedOrtswehr = PickerOrtswehr.SelectedItem as OrtswehrReadDto;
    UpdatePoolButton();
}

/// <summary>
/// Resets the form to an empty, read-only state with no current record; used after a delete.
/// </summary>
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
        // Loads only once. After a failed load the list stays empty, so the next call tries again.
        if (_ortswehren.Count > 0) return;

        try
        {
            var api = _mainPage.CreateApiClient();

            var list = await api.GetFromJsonAsync<List<OrtswehrReadDto>>("ortswehr/");
            // A null response body is treated as an empty list.
            list ??= new();

            _ortswehren.Clear();
            foreach (var x in list) _ortswehren.Add(x);
        }
        catch (Exception ex)
        {
            await Alert("Fehler (Ortswehr)", ex.Message, "OK");
        }
    }

    private void PickerOrtswehr_SelectedIndexChanged(object? sender, EventArgs e)
    {
        _selectedOrtswehr = PickerOrtswehr.SelectedItem as OrtswehrReadDto;
    }

    
    private async Task ReloadListAsync()
    {
        try
        {
            var geraete = (await _storeGrundgeraet.GetAllAsync()).ToList();
            var paGeraete = (await _storePAGeraet.GetAllAsync()).ToList();
            // Maps each base unit id to the id of the PA device it is built into, built by the
            // helper from the PA devices' grundgeraet_id.
            var grundToPaMap = AtemschutzStatusHelper.BuildComponentToPaMap(paGeraete, x => x.grundgeraet_id);

            // Duplicate ids are dropped case-insensitively, keeping the first. Numeric ids sort by
            // value and non-numeric ones go last via int.MaxValue: "10", "X", "2" become 2, 10, X,
            // whereas string order would put "10" before "2".
            _allItems = geraete
                .GroupBy(x => x.grundgeraet_id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(m => int.TryParse(m.grundgeraet_id, out var n) ? n : int.MaxValue)
                .Select(d => new GrundVm(
                    d,
                    grundToPaMap.TryGetValue(d.grundgeraet_id ?? string.Empty, out var paId) ? paId : null))
                .ToList();

            ApplyFilter();
            UpdatePoolButton();
        }
        catch (Exception ex)
        {
            await Alert("Fehler (Liste)", ex.Message, "OK");
        }
    }

    private void ApplyFilter()
    {
        // With no selection, the filter falls back to Alle.
        var status = (StatusFilter)(PickerFilterStatus.SelectedIndex >= 0 ? PickerFilterStatus.SelectedIndex : 0);
        var q = (EntryFilterSearch.Text ?? string.Empty).Trim().ToLowerInvariant();

        IEnumerable<GrundVm> query = _allItems;

        // These rules match GrundVm's status label: Verbraucht means not aktiv, Konfiguriert means
        // aktiv and held by a PA device, and pool means aktiv and held by none.
        query = status switch
        {
            StatusFilter.Konfiguriert => query.Where(vm => vm.aktiv && vm.IsConfigured),
            StatusFilter.EinsatzbereitPool => query.Where(vm => vm.aktiv && !vm.IsConfigured),
            StatusFilter.Verbraucht => query.Where(vm => !vm.aktiv),
            _ => query
        };

        // Case-insensitive substring search. For example, "12" matches id "112", barcode "A12B" or
        // PA device id "12".
        if (!string.IsNullOrWhiteSpace(q))
        {
            query = query.Where(vm =>
                (vm.grundgeraet_id ?? string.Empty).ToLowerInvariant().Contains(q) ||
                (vm.grundgeraetbarcode ?? string.Empty).ToLowerInvariant().Contains(q) ||
                (vm.ortswehr_name ?? string.Empty).ToLowerInvariant().Contains(q) ||
                (vm.configured_in_pageraet_id ?? string.Empty).ToLowerInvariant().Contains(q));
        }

        // The bound collection is refilled in place, so the list control keeps the same
        // ItemsSource.
        _items.Clear();
        foreach (var vm in query)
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

    private void BtnResetFilter_Clicked(object? sender, EventArgs e)
    {
        PickerFilterStatus.SelectedIndex = 0;
        EntryFilterSearch.Text = string.Empty;
        // Setting the index and the text may already run ApplyFilter through their events; this
        // call covers the case where neither value changed.
        ApplyFilter();
    }

private async Task LoadByBarcodeAsync(string barcode)
{
    try
    {
        var api = _mainPage.CreateApiClient();
        // The barcode is escaped because it becomes part of the URL path.
        var d = await api.GetFromJsonAsync<GrundgeraeteReadDto>($"grundgeraet/barcode/{Uri.EscapeDataString(barcode)}");

        if (d == null)
        {
            await Alert("Nicht gefunden", "Kein Grundgerät zu diesem Barcode.", "OK");
            return;
        }

        FillForm(d);
        _isEditing = false;
        _isNew = false;
        BtnEditSave.Text = "Bearbeiten";
        SetFormEnabled(false);
    }
    catch (HttpRequestException hre) when (hre.StatusCode == HttpStatusCode.NotFound)
    {
        await Alert("Nicht gefunden", "Kein Grundgerät zu diesem Barcode.", "OK");
    }
    catch (Exception ex)
    {
        await Alert("Fehler (Barcode)", ex.Message, "OK");
    }
}

    /// <summary>
    /// Runs when the scan entry is completed; blank input is ignored.
    /// </summary>
    private async void EntryScan_Completed(object? sender, EventArgs e)
    {
        var code = EntryScan.Text?.Trim();
        if (string.IsNullOrWhiteSpace(code)) return;

        await LoadByBarcodeAsync(code);
    }

    private async void ListDevices_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection?.FirstOrDefault() is not GrundVm sel)
            return;

        try
        {
            // Tries to load the full record by id. A null result or any exception falls back to
            // the list row's own model.
            var full = await _storeGrundgeraet.GetByIdAsync(sel.grundgeraet_id ?? string.Empty);

            FillForm(full ?? sel.Model);
        }
        catch
        {
            FillForm(sel.Model);
        }

        // Any selection returns the form to view mode, so unsaved edits are discarded.
        _isEditing = false;
        _isNew = false;
        BtnEditSave.Text = "Bearbeiten";
        SetFormEnabled(false);
    }

    // Neu: vorhandenen Barcode aus dem Scanfeld lesen und sonst NICHT überschreiben
    private async void BtnNew_Clicked(object? sender, EventArgs e)
    {
        try
        {
            // A new unit takes its barcode from the scan field; BtnNew refuses to start without
            // one.
            var scanned = EntryScan.Text?.Trim();

            if (string.IsNullOrWhiteSpace(scanned))
            {
                await Alert("Hinweis", "Bitte zuerst einen Barcode scannen.", "OK");
                return;
            }

            var api = _mainPage.CreateApiClient();
            string nextIdText = string.Empty;
            try
            {
                // The next id is only shown in the form. The create DTO carries no id, so the
                // server assigns it either way.
                var nextId = await api.GetFromJsonAsync<int>("grundgeraet/next_id");
                nextIdText = nextId.ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                // Fallback bleibt leer; Backend vergibt die ID beim Speichern.
            }

            EntryId.Text = nextIdText;
            EntryBarcode.Text = scanned;

            DpLastCheck.Date = DateTime.Today;
            DpNextCheck.Date = DateTime.Today;

            EntryLastChecker.Text = string.Empty;
            EntryPruefdruck.Text = string.Empty;
            EntryZustand.Text = string.Empty;

            PickerOrtswehr.SelectedIndex = -1;
            _selectedOrtswehr = null;
            // With _current null and _isNew set, the next save creates a record.
            _current = null;

            _isNew = true;
            _isEditing = true;
            BtnEditSave.Text = "Speichern";
            SetFormEnabled(true);
        }
        catch (Exception ex)
        {
            await Alert("Fehler (Neu)", ex.Message, "OK");
        }
    }

    // Speichern mit Barcode-Pflicht und Ortswehr-Setzung
    private async void BtnEditSave_Clicked(object? sender, EventArgs e)
    {
        try
        {
            // In edit mode, the form is collected into a create DTO, which is either sent as is or
            // copied into an update DTO.
            if (_isEditing)
            {
                var idText = EntryId.Text?.Trim();
                var barcode = EntryBarcode.Text?.Trim();

                if (string.IsNullOrWhiteSpace(barcode))
                {
                    await Alert("Fehler", "Barcode fehlt.", "OK");
                    return;
                }

                var create = new GrundgeraeteCreateDto
                {
                    grundgeraetbarcode = barcode,
                    grundgeraet_lastcheck = DpLastCheck.Date ?? DateTime.Today,
                    grundgeraet_nextcheck = DpNextCheck.Date ?? DateTime.Today,
                    grundgeraet_lastchecker = NullIfEmpty(EntryLastChecker.Text),
                    grundgeraet_pruefdruck = NullIfEmpty(EntryPruefdruck.Text),
                    grundgeraet_zustand = NullIfEmpty(EntryZustand.Text),
                    ortswehr_id = int.TryParse(_selectedOrtswehr?.ortswehr_id, out var owId) ? owId : null,
                    ortswehr_name = _selectedOrtswehr?.ortswehr_name
                };

                if (_isNew)
                {
                    var created = await _storeGrundgeraet.CreateAsync(create);
                    // If create returns null, the form keeps the typed values but still switches
                    // to view mode below.
                    if (created != null)
                        FillForm(created);
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(idText))
                    {
                        await Alert("Fehler", "Ungültige oder fehlende ID.", "OK");
                        return;
                    }

                    // Sending _current's zugewiesen_zu back unchanged keeps the unit's assignment
                    // when only the form fields change.
                    var update = new GrundgeraeteUpdateDto
                    {
                        grundgeraet_id = idText,
                        grundgeraetbarcode = create.grundgeraetbarcode,
                        grundgeraet_lastcheck = create.grundgeraet_lastcheck,
                        grundgeraet_nextcheck = create.grundgeraet_nextcheck,
                        grundgeraet_lastchecker = create.grundgeraet_lastchecker,
                        grundgeraet_pruefdruck = create.grundgeraet_pruefdruck,
                        grundgeraet_zustand = create.grundgeraet_zustand,
                        ortswehr_id = create.ortswehr_id,
                        ortswehr_name = create.ortswehr_name,
                        zugewiesen_zu = _current?.zugewiesen_zu
                    };

                    var updated = await _storeGrundgeraet.UpdateAsync(idText, update);
                    if (updated != null)
                        FillForm(updated);
                }

                // This is reached only when no exception was thrown; a failed save stays in edit
                // mode so it can be retried.
                _isEditing = false;
                _isNew = false;
                BtnEditSave.Text = "Bearbeiten";
                SetFormEnabled(false);
                await ReloadListAsync();
            }
            else
            {
                // In view mode, edit mode can start only if a record with a barcode is loaded.
                if (string.IsNullOrWhiteSpace(EntryBarcode.Text))
                {
                    await Alert("Hinweis", "Kein Gerät geladen.", "OK");
                    return;
                }

                _isEditing = true;
                BtnEditSave.Text = "Speichern";
                SetFormEnabled(true);
            }
        }
        catch (Exception ex)
        {
            await Alert("Fehler (Speichern)", ex.Message, "OK");
        }
    }
    
    private async void BtnDelete_Clicked(object? sender, EventArgs e)
{
    var idText = EntryId.Text?.Trim();
    if (string.IsNullOrWhiteSpace(idText)) { await Alert("Hinweis", "Kein Gerät geladen.", "OK"); return; }

    // Deletes only after the user explicitly confirms.
    var ok = await Confirm("Löschen bestätigen", $"Gerät #{idText} wirklich löschen?", "Ja, löschen", "Abbrechen");
    if (!ok) return;

    try
    {
        var deleted = await _storeGrundgeraet.DeleteAsync(idText);
        // A false result is reported as "not found", and the form keeps its contents.
        if (!deleted)
        {
            await Alert("Hinweis", "Gerät wurde nicht gefunden.", "OK");
            return;
        }

        // The list reloads before the form clears, so the deleted unit disappears from both.
        await ReloadListAsync();
        ClearForm();
        await Alert("OK", "Gerät gelöscht.", "OK");
    }
    catch (Exception ex)
    {
        await Alert("Fehler (Löschen)", ex.Message, "OK");
    }
}
private async void BtnSetActive_Clicked(object? sender, EventArgs e)
    {
        var idText = EntryId.Text?.Trim();
        if (string.IsNullOrWhiteSpace(idText))
        {
            await Alert("Hinweis", "Kein Gerät geladen.", "OK");
            return;
        }

        try
        {
            var api = _mainPage.CreateApiClient();
            // Only zugewiesen_zu is patched; the server's response body is then shown in the form.
            var payload = new { zugewiesen_zu = "pool" };
var res = await api.PatchAsJsonAsync($"grundgeraet/{Uri.EscapeDataString(idText)}", payload);
            // Any non-success status throws and ends in the "Fehler (Pool)" alert.
            res.EnsureSuccessStatusCode();

            var updated = await res.Content.ReadFromJsonAsync<GrundgeraeteReadDto>();
            if (updated != null)
                FillForm(updated);

            await ReloadListAsync();

            await Alert("OK", "Grundgerät wurde in den Pool verschoben.", "OK");
        }
        catch (Exception ex)
        {
            await Alert("Fehler (Pool)", ex.Message, "OK");
        }
    }



// View-Model für die Liste
public sealed class GrundVm
{
    /// <summary>
    /// Wraps the read DTO for the list; most properties pass straight through to it.
    /// </summary>
    public GrundgeraeteReadDto Model { get; }

    public string? grundgeraet_id => Model.grundgeraet_id;
    public string? grundgeraetbarcode => Model.grundgeraetbarcode;
    public DateTime grundgeraet_lastcheck => Model.grundgeraet_lastcheck;
    public DateTime grundgeraet_nextcheck => Model.grundgeraet_nextcheck;
    public string? grundgeraet_lastchecker => Model.grundgeraet_lastchecker;
    public string? grundgeraet_pruefdruck => Model.grundgeraet_pruefdruck;
    public string? grundgeraet_zustand => Model.grundgeraet_zustand;
    public int? ortswehr_id => Model.ortswehr_id;
    public string? ortswehr_name => Model.ortswehr_name;
    public bool aktiv => Model.aktiv;

    /// <summary>
    /// Normalized by the helper; the raw value stays in Model.
    /// </summary>
    public string zugewiesen_zu => AtemschutzStatusHelper.NormalizeAssignment(Model.zugewiesen_zu);
    public bool IsConfigured { get; }
    public string? configured_in_pageraet_id { get; }
    public bool HasConfiguredInPAGeraet => !string.IsNullOrWhiteSpace(configured_in_pageraet_id);
    public string configured_in_pageraet_text => HasConfiguredInPAGeraet ? $"(PA-Gerät {configured_in_pageraet_id})" : string.Empty;
    public string status_label { get; }
    public Microsoft.Maui.Graphics.Color status_color { get; }

    /// <summary>
    /// A blank PA id is stored as null. The status is fixed once here, and not aktiv outranks
    /// configured: an inactive unit with PA id "7" shows "Verbraucht", even though
    /// configured_in_pageraet_text still reads "(PA-Gerät 7)".
    /// </summary>
    public GrundVm(GrundgeraeteReadDto model, string? configuredInPaId)
    {
        Model = model;
        configured_in_pageraet_id = string.IsNullOrWhiteSpace(configuredInPaId) ? null : configuredInPaId;
        IsConfigured = !string.IsNullOrWhiteSpace(configured_in_pageraet_id);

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

// leichte Ortswehr-DTO (kompatibel zu deiner API-Antwort)
public sealed class OrtswehrReadDto
{
    /// <summary>
    /// The id is read through the converter named here. FillForm compares it as a string, and
    /// BtnEditSave parses it to int.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(FireDB.Models.AtemschutzModels.FlexibleStringConverter))]
    public string? ortswehr_id { get; set; }
    public string? ortswehr_name { get; set; }
}
}
