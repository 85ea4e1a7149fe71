/*
 * Shows an edit popup for one Funkmelder, loads its alarm and Bereitschaft group choices from the
 * API, and writes the edited values back. The constructor fills the read-only fields, then queues
 * InitializeAsync, which loads both group catalogs and the stored selection into tile lists bound
 * to two collection views. Taps toggle tiles. Saving sends two PUTs in order: the device's legacy
 * flags derived from selected group names, then the selected group IDs. After both succeed it sets
 * WasSaved, broadcasts FunkmelderChangedMessage and closes.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.Messaging;
using FireDB.Helpers;
using FireDB.Models;

namespace FireDB.Views.Popups;

public partial class Popup_FunkmelderEdit : CommunityToolkit.Maui.Views.Popup
{
    private readonly MainPage _mainPage;
    private readonly FunkMelderReadDto _dto;
    /// <summary>
    /// Maps the zugewiesen_zu value to a display name for the assignment field. It is not called
    /// for pool devices.
    /// </summary>
    private readonly Func<string, string> _resolveMitgliedName;
    private bool _initialized;
    /// <summary>
    /// Set by either load method when a request throws, and never reset. OnSaveClicked then refuses
    /// to save, so a partly loaded tile list cannot overwrite the stored groups.
    /// </summary>
    private bool _groupLoadFailed;
    public bool WasSaved { get; private set; }

    private readonly ObservableCollection<FunkmelderGruppeReadDto> _alarmGroupCatalog = [];

    private readonly ObservableCollection<FunkmelderGruppeReadDto> _bereitschaftGroupCatalog = [];

    private readonly ObservableCollection<GroupTileVm> _editAlarmGroupTiles = [];

    private readonly ObservableCollection<GroupTileVm> _editBereitschaftGroupTiles = [];

    public Popup_FunkmelderEdit(MainPage mainPage, FunkMelderReadDto dto, Func<string, string> resolveMitgliedName)
    {
        InitializeComponent();
        _mainPage = mainPage;
        _dto = dto;
        _resolveMitgliedName = resolveMitgliedName;

        CvEditAlarmGroups.ItemsSource =_editAlarmGroupTiles;
        CvEditBereitschaftGroups.ItemsSource=_editBereitschaftGroupTiles;
        EntEditId.Text = _dto.funkmelder_id;
        EntEditTyp.Text = _dto.funkmelder_typ;
        EntEditOrtswehr.Text = _dto.ortswehr_name;
        EntEditZugewiesen.Text = _dto.pool ? "Pool" : _resolveMitgliedName(_dto.zugewiesen_zu);

        // Loading runs after construction through the dispatcher, so the constructor returns
        // before any network call.
        Dispatcher.Dispatch(async () => await InitializeAsync());
    }

    private async Task InitializeAsync()
    {
        // Guards against a second run, which would reload the catalogs and rebuild the tiles,
        // discarding the user's toggles.
        if (_initialized) return;
        _initialized = true;

        await LoadGroupTilesForEditAsync(_dto);
    }

    private Page? GetHostingPage() => UiHost.GetHostPage(this);

    private HttpClient? TryCreateApiClient() => _mainPage?.CreateApiClient();

    private async Task ShowErrorAsync(string title, string message)
    {
        var host = GetHostingPage();
        if (host is not null)
            await host.DisplayAlert(title, message, "OK");
    }

    /// <summary>
    /// Any gruppeTyp other than "alarmierung" (case-insensitive) fills the Bereitschaft catalog.
    /// The target is cleared only after a successful fetch, so a failed request leaves the previous
    /// entries. With no API client it returns without setting the failure flag.
    /// </summary>
    private async Task LoadGroupCatalogAsync(string gruppeTyp)
    {
        var api = TryCreateApiClient();
        if (api is null) return;

        try
        {
            var items = await api.GetFromJsonAsync<List<FunkmelderGruppeReadDto>>(
                $"funkmelder-gruppen?gruppe_typ={Uri.EscapeDataString(gruppeTyp)}");

            var target = gruppeTyp.Equals("alarmierung", StringComparison.OrdinalIgnoreCase)
                ? _alarmGroupCatalog
                : _bereitschaftGroupCatalog;

            target.Clear();
            // A null response becomes an empty catalog. Items with equal sort_order are ordered by
            // name.
            foreach (var item in (items ?? []).OrderBy(x => x.sort_order).ThenBy(x => x.gruppe_name))
                target.Add(item);
        }
        catch
        {
            // bewusst tolerant
            _groupLoadFailed = true;
        }
    }

    /// <summary>
    /// Returns null both when no API client exists and when the request fails. Only the failure
    /// case sets _groupLoadFailed.
    /// </summary>
    private async Task<FunkmelderGruppenSelectionReadDto?> GetGroupSelectionAsync(string funkmelderId)
    {
        var api = TryCreateApiClient();
        if (api is null) return null;

        try
        {
            return await api.GetFromJsonAsync<FunkmelderGruppenSelectionReadDto>($"funkmelder/{funkmelderId}/gruppen");
        }
        catch
        {
            _groupLoadFailed = true;
            return null;
        }
    }

    private async Task LoadGroupTilesForEditAsync(FunkMelderReadDto dto)
    {
        // Both catalogs must be loaded before the tiles are built, because the tiles are created
        // from the catalog entries.
        await LoadGroupCatalogAsync("alarmierung");
        await LoadGroupCatalogAsync("bereitschaft");

        _editAlarmGroupTiles.Clear();
        _editBereitschaftGroupTiles.Clear();

        var sel = await GetGroupSelectionAsync(dto.funkmelder_id);

        // Case-insensitive sets, so stored IDs match catalog IDs that differ only in letter case.
        var selectedAlarmIds = new HashSet<string>(sel?.alarmierungsgruppe_ids ?? [], StringComparer.OrdinalIgnoreCase);
        var selectedBereitschaftIds = new HashSet<string>(sel?.bereitschaftsgruppe_ids ?? [], StringComparer.OrdinalIgnoreCase);

        foreach (var g in _alarmGroupCatalog)
        {
            var vm = new GroupTileVm
            {
                gruppe_id = g.gruppe_id,
                gruppe_name = g.gruppe_name,
                gruppe_typ = g.gruppe_typ,
                is_selected = selectedAlarmIds.Contains(g.gruppe_id)
            };

            // Fallback for devices with no stored alarm group IDs: a tile is preselected from the
            // DTO's boolean flags. Example: sel is null and dto.taucheralarmierung is true, so the
            // "Tauchergruppe" tile starts selected.
            if ((sel is null || sel.alarmierungsgruppe_ids.Count == 0) && LegacyAlarmGroupMatchesDto(g.gruppe_name, dto))
                vm.is_selected = true;

            _editAlarmGroupTiles.Add(vm);
        }

        foreach (var g in _bereitschaftGroupCatalog)
        {
            var vm = new GroupTileVm
            {
                gruppe_id = g.gruppe_id,
                gruppe_name = g.gruppe_name,
                gruppe_typ = g.gruppe_typ,
                is_selected = selectedBereitschaftIds.Contains(g.gruppe_id)
            };

            // Same fallback for Bereitschaft: with no stored IDs, the tile whose name equals
            // dto.bereitschaftsgruppe (ignoring case) is preselected. A blank name selects
            // nothing.
            if ((sel is null || sel.bereitschaftsgruppe_ids.Count == 0) &&
                !string.IsNullOrWhiteSpace(dto.bereitschaftsgruppe) &&
                string.Equals(dto.bereitschaftsgruppe, g.gruppe_name, StringComparison.OrdinalIgnoreCase))
            {
                vm.is_selected = true;
            }

            _editBereitschaftGroupTiles.Add(vm);
        }
    }

    /// <summary>
    /// Maps a trimmed group name to its legacy flag on the DTO. The match is exact and
    /// case-sensitive, and unknown names yield false. OnSaveClicked uses the same names in the
    /// reverse direction, so both lists must stay aligned.
    /// </summary>
    private static bool LegacyAlarmGroupMatchesDto(string gruppeName, FunkMelderReadDto dto)
    {
        if (string.IsNullOrWhiteSpace(gruppeName))
            return false;

        return gruppeName.Trim() switch
        {
            "Tageseinzel" => dto.tageseinzelalarmierung,
            "Tageseinzelalarmierung" => dto.tageseinzelalarmierung,
            "Tauchergruppe" => dto.taucheralarmierung,
            "Versorgergruppe" => dto.versorgeralarmierung,
            "BVD-Schleife" => dto.bvdalarmierung,
            "OBM-Schleife" => dto.obmalarmierung,
            "KBA-Schleife" => dto.kbalarmierung,
            _ => false
        };
    }

    /// <summary>
    /// Sends the IDs of every selected tile in both lists. Unlike OnSaveClicked, it throws rather
    /// than showing an alert when no client exists, and the exception reaches OnSaveClicked's
    /// catch.
    /// </summary>
    private async Task SaveGroupSelectionAsync(string funkmelderId)
    {
        var api = TryCreateApiClient();
        if (api is null)
            throw new InvalidOperationException("API-Client nicht verfügbar.");

        var update = new FunkmelderGruppenSelectionUpdateDto
        {
            alarmierungsgruppe_ids = _editAlarmGroupTiles
                .Where(x => x.is_selected)
                .Select(x => x.gruppe_id)
                .ToList(),

            bereitschaftsgruppe_ids = _editBereitschaftGroupTiles
                .Where(x => x.is_selected)
                .Select(x => x.gruppe_id)
                .ToList()
        };

        var resp = await api.PutAsJsonAsync($"funkmelder/{funkmelderId}/gruppen", update);
        await ApiErrorHelper.EnsureSuccessWithMessageAsync(resp);
    }

    /// <summary>
    /// Tiles pass their own view model as the tap parameter, and any other parameter is ignored.
    /// Several tiles can be selected in either list.
    /// </summary>
    private void OnAlarmGroupTileTapped(object? sender, TappedEventArgs e)
    {
        if (e.Parameter is GroupTileVm vm)
            vm.is_selected = !vm.is_selected;
    }

    private void OnBereitschaftGroupTileTapped(object? sender, TappedEventArgs e)
    {
        if (e.Parameter is GroupTileVm vm)
            vm.is_selected = !vm.is_selected;
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        var api = TryCreateApiClient();
        if (api is null)
        {
            await ShowErrorAsync("Funkmelder", "API-Client nicht verfügbar.");
            return;
        }

        // Blocks saving when any group request failed, since the tiles may not reflect the stored
        // selection.
        if (_groupLoadFailed)
        {
            await ShowErrorAsync("Funkmelder", "Gruppen konnten nicht geladen werden.");
            return;
        }

        try
        {
            // Case-insensitive name set used to derive the legacy flags below.
            var selectedAlarmGroupNames = _editAlarmGroupTiles
                .Where(x => x.is_selected)
                .Select(x => x.gruppe_name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Only the first selected Bereitschaft tile, in catalog order, is written to the
            // single bereitschaftsgruppe field. All selected IDs still go to
            // SaveGroupSelectionAsync.
            var selectedBereitschaftGroupName = _editBereitschaftGroupTiles
                .FirstOrDefault(x => x.is_selected)?.gruppe_name;

            var update = new FunkMelderUpdateDto
            {
                funkmelder_typ = EntEditTyp.Text?.Trim(),
                ortswehr_name = EntEditOrtswehr.Text?.Trim(),
                bereitschaftsgruppe = selectedBereitschaftGroupName,

                tageseinzelalarmierung =
                    selectedAlarmGroupNames.Contains("Tageseinzel") ||
                    selectedAlarmGroupNames.Contains("Tageseinzelalarmierung"),

                taucheralarmierung = selectedAlarmGroupNames.Contains("Tauchergruppe"),
                versorgeralarmierung = selectedAlarmGroupNames.Contains("Versorgergruppe"),
                bvdalarmierung = selectedAlarmGroupNames.Contains("BVD-Schleife"),
                obmalarmierung = selectedAlarmGroupNames.Contains("OBM-Schleife"),
                kbalarmierung = selectedAlarmGroupNames.Contains("KBA-Schleife")
            };

            var resp = await api.PutAsJsonAsync($"funkmelder/{_dto.funkmelder_id}", update);
            await ApiErrorHelper.EnsureSuccessWithMessageAsync(resp);

            // Runs only after the device PUT has completed. If this call fails, the alert is shown
            // and the popup stays open, but the device update has already been sent.
            await SaveGroupSelectionAsync(_dto.funkmelder_id);

            WasSaved = true;
            // Lets listeners elsewhere refresh their Funkmelder data. It is sent only after both
            // PUTs complete.
            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new FunkmelderChangedMessage());

            Dispatcher.Dispatch(async () => await CloseAsync());
        }
        catch (Exception ex)
        {
            await ShowErrorAsync("Funkmelder", ex.Message);
        }
    }

    private void OnCloseClicked(object sender, EventArgs e)
    {
        // Marks the popup as closed without saving.
        WasSaved = false;

        Dispatcher.Dispatch(async () =>
        {
            await CloseAsync();
        });
    }

    /// <summary>
    /// Tile state for one group. The selection change is observable so the bound tile redraws when
    /// a tap toggles it.
    /// </summary>
    public sealed class GroupTileVm : System.ComponentModel.INotifyPropertyChanged
    {
        public string gruppe_id { get; set; } = "";
        public string gruppe_name { get; set; } = "";
        public string gruppe_typ { get; set; } = "";

        private bool _isSelected;
        public bool is_selected
        {
            get => _isSelected;
            set
            {
                // Raises PropertyChanged only on a real change. Setting the same value again does
                // nothing.
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
