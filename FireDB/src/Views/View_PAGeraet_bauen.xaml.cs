/*
 * Builds a breathing-apparatus unit from a cylinder, a base unit and a demand valve, each picked
 * from a list loaded from the API. On load it fetches the three full lists, then loads every
 * pa_geraet record and hides parts already used by a record other than the current `_config`. It
 * then refreshes the badges and buttons. `_config` drives the filter, the badges and the top
 * button. `_sel*` lets a picker reselect its item after its list is rebuilt. The filter reads the
 * `*All` lists, so the lookups must load first.
 */
using FireDB.Models.AtemschutzModels;
using FireDB.Services;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace FireDB.Views;

public partial class View_PAGeraet_bauen : ContentView, IOverlayAware
{
    /// <summary>
    /// Supplies the API client for every request in this view.
    /// </summary>
    private readonly MainPage _mainPage;

    /// <summary>
    /// The pickers bind to these collections, so they are refilled in place rather than replaced.
    /// </summary>
    private readonly ObservableCollection<FlaschenReadDto> _flaschen = new();
    private readonly ObservableCollection<GrundgeraeteReadDto> _grundgeraete = new();
    private readonly ObservableCollection<LungenautomatenReadDto> _lungenautomaten = new();

    /// <summary>
    /// Unfiltered lists from the server. Each filter pass starts again from these.
    /// </summary>
    private List<FlaschenReadDto> _flaschenAll = new();
    private List<GrundgeraeteReadDto> _grundgeraeteAll = new();
    private List<LungenautomatenReadDto> _lungenautomatenAll = new();

    /// <summary>
    /// Ids of parts used by other PA records. They are compared case-insensitively, so "ABC" and
    /// "abc" count as the same part.
    /// </summary>
    private HashSet<string> _usedFlasche = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _usedGrundgeraet = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _usedLungenautomat = new(StringComparer.OrdinalIgnoreCase);

    private DateTime _metaLastCheck;
    private DateTime _metaNextCheck;
    private string _metaLastChecker = string.Empty;
    private readonly ObservableCollection<OrtswehrReadDto> _ortswehren = new();
    private OrtswehrReadDto? _metaSelectedOrtswehr;

    private readonly ObservableCollection<PaSearchVm> _paSearchResults = new();

    /// <summary>
    /// The last chosen item for each picker. Refilling a collection clears the picker's selection,
    /// so this is used to select the item again.
    /// </summary>
    private FlaschenReadDto? _selFlasche;
    private GrundgeraeteReadDto? _selGrundgeraet;
    private LungenautomatenReadDto? _selLungenautomat;

    /// <summary>
    /// The PA record being worked on, or null. When `aktiv` is false the record counts as consumed.
    /// </summary>
    private PAGeraeteReadDto? _config;
    private bool _configPersisted;
    private string? _pendingFinalizeFlasche;
    private string? _pendingFinalizeGrundgeraet;
    private string? _pendingFinalizeLungenautomat;

    public View_PAGeraet_bauen(
        MainPage mainPage,
        IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto> paGerateStore,
        IDataStoreStringId<FlaschenReadDto, FlaschenCreateDto, FlaschenUpdateDto> flaschenStore,
        IDataStoreStringId<LungenautomatenReadDto, LungenautomatenCreateDto, LungenautomatenUpdateDto> lungenautomatenStore,
        IDataStoreStringId<GrundgeraeteReadDto, GrundgeraeteCreateDto, GrundgeraeteUpdateDto> grundgeraeteStore)
    {
        InitializeComponent();
        RespiratoryAccessUi.Apply(this);

        _mainPage = mainPage;

        PickerFlasche.ItemsSource = _flaschen;
        PickerGrundgeraet.ItemsSource = _grundgeraete;
        PickerLungenautomat.ItemsSource = _lungenautomaten;
        // Pressing Enter in the search field does the same as pressing the confirm button.
        EntrySearch.Completed += (_, _) => BtnSearchConfirm_Clicked(EntrySearch, EventArgs.Empty);

        this.Loaded += async (_, __) =>
        {
            await Task.Delay(50);
            EntryConfigScan.Focus();

            // Lookups must finish before the filter runs, because the filter works on the `*All`
            // lists they fill.
            await LoadLookupsAsync();
            await RefreshPickersFilterAsync();
            ResetTrafficLight();
            SetMountButtonsEnabled(false);
            UpdateStatusBadges();
            UpdateFinalizeButton();
            UpdatePaAktivBadge();
            UpdateTopActionButton();
            UpdateFinalizeTexts();
        };
    }

    /// <summary>
    /// A record is complete only when all three part ids are non-blank.
    /// </summary>
    private bool IsCompletePa(PAGeraeteReadDto? pa)
        => pa != null &&
           !string.IsNullOrWhiteSpace(pa.flasche_id) &&
           !string.IsNullOrWhiteSpace(pa.grundgeraet_id) &&
           !string.IsNullOrWhiteSpace(pa.lungenautomat_id);

    /// <summary>
    /// Only active records can be incomplete. An inactive record with a missing part is neither
    /// complete nor incomplete.
    /// </summary>
    private bool IsIncompletePa(PAGeraeteReadDto? pa)
        => pa != null && pa.aktiv && !IsCompletePa(pa);

    private bool IsConsumedPaSelected => _config != null && !_config.aktiv;

    private async Task LoadLookupsAsync()
    {
        try
        {
            var http = _mainPage.CreateApiClient();

            // The three requests run one after another. If one throws, the lists fetched before it
            // are already replaced, but no picker collection is refilled. A null response becomes
            // an empty list.
            var f = await http.GetFromJsonAsync<List<FlaschenReadDto>>("flasche");
            _flaschenAll = f ?? new();

            var gg = await http.GetFromJsonAsync<List<GrundgeraeteReadDto>>("grundgeraet");
            _grundgeraeteAll = gg ?? new();

            var la = await http.GetFromJsonAsync<List<LungenautomatenReadDto>>("lungenautomat");
            _lungenautomatenAll = la ?? new();

            // The pickers show unfiltered lists until RefreshPickersFilterAsync runs.
            ReplaceCollection(_flaschen, _flaschenAll);
            ReplaceCollection(_grundgeraete, _grundgeraeteAll);
            ReplaceCollection(_lungenautomaten, _lungenautomatenAll);

        }
        catch (Exception ex)
        {
            await DisplayAlert("Fehler (Lookups)", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Stellt sicher, dass belegte Flasche/Grundgerät/Lungenautomat nicht mehr in den normalen Listen/Results auftauchen
    /// </summary>
    private async Task RefreshPickersFilterAsync()
    {
        try
        {
            var http = _mainPage.CreateApiClient();
            var allPa = await http.GetFromJsonAsync<List<PAGeraeteReadDto>>("pa_geraet") ?? new List<PAGeraeteReadDto>();

            // The current record is skipped when collecting used ids, so its own parts stay
            // selectable.
            string? currentId = _config?.pageraet_id;

            // Example: record P1 uses cylinder F7 and P2 (the current record) uses F9. With
            // currentId P2 the set is {F7}, so F9 stays in the picker.
            _usedFlasche = new HashSet<string>(
                allPa.Where(p => !string.Equals(p.pageraet_id, currentId, StringComparison.OrdinalIgnoreCase))
                     .Select(p => p.flasche_id)
                     .Where(s => !string.IsNullOrWhiteSpace(s))!,
                StringComparer.OrdinalIgnoreCase);

            _usedGrundgeraet = new HashSet<string>(
                allPa.Where(p => !string.Equals(p.pageraet_id, currentId, StringComparison.OrdinalIgnoreCase))
                     .Select(p => p.grundgeraet_id)
                     .Where(s => !string.IsNullOrWhiteSpace(s))!,
                StringComparer.OrdinalIgnoreCase);

            _usedLungenautomat = new HashSet<string>(
                allPa.Where(p => !string.Equals(p.pageraet_id, currentId, StringComparison.OrdinalIgnoreCase))
                     .Select(p => p.lungenautomat_id)
                     .Where(s => !string.IsNullOrWhiteSpace(s))!,
                StringComparer.OrdinalIgnoreCase);

            // An item stays if its id is blank, if no other record uses it, or if it matches the
            // current config's part.
            var fl = _flaschenAll.Where(x =>
                string.IsNullOrWhiteSpace(x.flasche_id) ||
                !_usedFlasche.Contains(x.flasche_id) ||
                string.Equals(x.flasche_id, _config?.flasche_id, StringComparison.OrdinalIgnoreCase)).ToList();

            var gg = _grundgeraeteAll.Where(x =>
                string.IsNullOrWhiteSpace(x.grundgeraet_id) ||
                !_usedGrundgeraet.Contains(x.grundgeraet_id) ||
                string.Equals(x.grundgeraet_id, _config?.grundgeraet_id, StringComparison.OrdinalIgnoreCase)).ToList();

            var la = _lungenautomatenAll.Where(x =>
                string.IsNullOrWhiteSpace(x.lungenautomat_id) ||
                !_usedLungenautomat.Contains(x.lungenautomat_id) ||
                string.Equals(x.lungenautomat_id, _config?.lungenautomat_id, StringComparison.OrdinalIgnoreCase)).ToList();

            // Clear plus refill resets each picker, which is why RestorePickerSelection follows.
            ReplaceCollection(_flaschen, fl);
            ReplaceCollection(_grundgeraete, gg);
            ReplaceCollection(_lungenautomaten, la);

            RestorePickerSelection();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Fehler (Filter)", ex.Message, "OK");
        }
    }

    private static void ReplaceCollection<T>(ObservableCollection<T> target, IEnumerable<T> data)
    {
        target.Clear();
        foreach (var x in data) target.Add(x);
    }

    private void RestorePickerSelection()
    {
        if (_selFlasche != null)
        {
            // If the remembered item was filtered out, FindIndex returns -1 and the picker is left
            // unchanged.
            var idx = _flaschen.ToList().FindIndex(x => x.flasche_id == _selFlasche.flasche_id);
            if (idx >= 0) PickerFlasche.SelectedIndex = idx;
        }

        if (_selGrundgeraet != null)
        {
            var idx = _grundgeraete.ToList().FindIndex(x => x.grundgeraet_id == _selGrundgeraet.grundgeraet_id);
            if (idx >= 0) PickerGrundgeraet.SelectedIndex = idx;
        }

        if (_selLungenautomat != null)
        {
            var idx = _lungenautomaten.ToList().FindIndex(x => x.lungenautomat_id == _selLungenautomat.lungenautomat_id);
            if (idx >= 0) PickerLungenautomat.SelectedIndex = idx;
        }
    }

    private async Task SetPaAktivAsync(string paId, bool aktiv)
    {
        var http = _mainPage.CreateApiClient();
        var body = new { aktiv = aktiv };

        // The PATCH sends only the `aktiv` flag. The id is escaped, so characters such as '/' stay
        // inside one path segment.
        var res = await http.PatchAsJsonAsync($"pa_geraet/{Uri.EscapeDataString(paId)}", body);
        // A non-success status throws here. This method does not catch it, so the caller must
        // handle the error, and `_config` stays unchanged.
        res.EnsureSuccessStatusCode();

        var updated = await res.Content.ReadFromJsonAsync<PAGeraeteReadDto>();
        // The server's response replaces the local record, so the badges reflect the stored state.
        // If the body is null, the old record is kept.
        if (updated != null)
            _config = updated;

        UpdatePaAktivBadge();
    }

    private void UpdatePaAktivBadge()
    {
        bool consumed = IsConsumedPaSelected;
        bool complete = IsCompletePa(_config);
        bool incomplete = IsIncompletePa(_config);

        // Consumed takes priority, so at most one badge shows. Example: aktiv false with all ids
        // set shows only the inactive badge. aktiv true with the valve id missing shows only the
        // incomplete badge.
        LblPaInactive.IsVisible = consumed;
        LblPaReady.IsVisible = !consumed && complete;
        LblPaIncomplete.IsVisible = !consumed && incomplete;
        UpdateTopActionButton();
        UpdateFinalizeTexts();
    }

    private void UpdateTopActionButton()
    {
        // Returns early while the button is null, so calls that run before it exists are skipped.
        if (BtnTopAction is null)
            return;

        // A consumed record offers dismounting. Any other state, including no record, offers
        // mounting.
        BtnTopAction.Text = IsConsumedPaSelected ? "Demontieren" : "Gerät montieren";
    }
}
