/*
 * Shows the current session user's own Funkmelder and the alerting and standby groups it belongs
 * to. The constructor binds two observable tile collections to the collection views and starts
 * LoadDataAsync without awaiting it. LoadDataAsync fetches the Funkmelder, fills the entry fields
 * and resolves the assignee's name, then LoadGroupTilesAsync rebuilds both tile lists from the
 * group catalogs and the stored selection. Where no selection is stored, older flags and fields on
 * the Funkmelder record decide which tiles start selected. Failed lookups fall back to empty
 * lists, null or the raw ID, and any other exception shows an alert and resets the fields to
 * dashes.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Models;
using System.Net.Http.Json;

namespace FireDB.Views.Popups
{
    public partial class FunkmelderPopup : CommunityToolkit.Maui.Views.Popup
    {
        /// <summary>
        /// Supplies the HttpClient through CreateApiClient on each load.
        /// </summary>
        private readonly MainPage _mainPage;

        /// <summary>
        /// Bound to CvAlarmGroups in the constructor. LoadGroupTilesAsync clears and refills it,
        /// and it is emptied when no Funkmelder is found or loading fails.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<GroupTileVm> _alarmGroupTiles = new();
        private readonly System.Collections.ObjectModel.ObservableCollection<GroupTileVm> _bereitschaftGroupTiles = new();

        public FunkmelderPopup(MainPage mainPage)
        {
            InitializeComponent();

            _mainPage = mainPage;
            CvAlarmGroups.ItemsSource = _alarmGroupTiles;
            CvBereitschaftGroups.ItemsSource = _bereitschaftGroupTiles;

            // The constructor cannot await, so the task is discarded. LoadDataAsync catches
            // exceptions from its own body.
            _ = LoadDataAsync();
        }

        /// <summary>
        /// The outer Trim removes the joining space when one part is empty. For example, (" X ",
        /// null) becomes "X " and then "X", and two nulls give "".
        /// </summary>
        private static string ComposeName(string vorname, string nachname)
        {
            return $"{(vorname ?? "").Trim()} {(nachname ?? "").Trim()}".Trim();
        }

        private Microsoft.Maui.Controls.Page? GetHostingPage()
        {
            return UiHost.GetHostPage(this);
        }

        private async Task ShowErrorAsync(string title, string message)
        {
            var page = GetHostingPage();
            if (page != null)
                await page.DisplayAlert(title, message, "OK");
        }

        /// <summary>
        /// Resolution order: a blank ID returns "Pool". If the ID matches the current user and
        /// their DisplayName is not blank, that name is used without a request. Otherwise the full
        /// summary list is fetched and searched, and the raw ID is the final fallback.
        /// </summary>
        private async Task<string> ResolveMitgliedNameAsync(HttpClient http, string? mitgliedId, SessionUser? currentUser)
        {
            if (string.IsNullOrWhiteSpace(mitgliedId))
                return "Pool";

            if (currentUser != null &&
                string.Equals(currentUser.MitgliedId, mitgliedId, StringComparison.OrdinalIgnoreCase))
            {
                var n = currentUser.DisplayName;
                if (!string.IsNullOrWhiteSpace(n))
                    return n;
            }

            try
            {
                // Loads the whole summary list on every call. Network or JSON failures are
                // swallowed by the catch below.
                var list = await http.GetFromJsonAsync<List<QuavivelMemberSummaryDto>>("mitglied-quavivel/summary");
                var m = list?.FirstOrDefault(m =>
                    string.Equals(m.MitgliedId, mitgliedId, StringComparison.OrdinalIgnoreCase));
                if (m != null)
                {
                    // DisplayName wins when not blank. A blank composed name also falls through to
                    // the raw ID.
                    var label = string.IsNullOrWhiteSpace(m.DisplayName)
                        ? ComposeName(m.Vorname, m.Nachname)
                        : m.DisplayName;
                    if (!string.IsNullOrWhiteSpace(label))
                        return label;
                }
            }
            catch
            {
                // fall back to raw ID
            }

            return mitgliedId;
        }

        /// <summary>
        /// Sorts by sort_order, then by name. A null body or any exception yields an empty list, so
        /// the section shows no tiles instead of an error.
        /// </summary>
        private async Task<List<FireDB.Models.FunkmelderGruppeReadDto>> LoadGroupCatalogAsync(HttpClient http, string gruppeTyp)
        {
            try
            {
                var list = await http.GetFromJsonAsync<List<FireDB.Models.FunkmelderGruppeReadDto>>(
                    $"funkmelder-gruppen?gruppe_typ={Uri.EscapeDataString(gruppeTyp)}") ?? new();
                return list.OrderBy(x => x.sort_order).ThenBy(x => x.gruppe_name).ToList();
            }
            catch
            {
                return new();
            }
        }

        /// <summary>
        /// Null covers both a failed request and a missing body. LoadGroupTilesAsync treats it like
        /// an empty selection, which enables the older fallbacks.
        /// </summary>
        private async Task<FireDB.Models.FunkmelderGruppenSelectionReadDto?> GetGroupSelectionAsync(HttpClient http, string funkmelderId)
        {
            try
            {
                return await http.GetFromJsonAsync<FireDB.Models.FunkmelderGruppenSelectionReadDto>(
                    $"funkmelder/{Uri.EscapeDataString(funkmelderId)}/gruppen");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps the trimmed group name, compared exactly and case-sensitively, to a boolean flag on
        /// the record. Two spellings map to the same flag. Blank or unknown names return false.
        /// </summary>
        private static bool LegacyAlarmGroupMatchesDto(string gruppeName, FireDB.Models.FunkMelderReadDto dto)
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

        private async Task LoadGroupTilesAsync(HttpClient http, FireDB.Models.FunkMelderReadDto dto)
        {
            // Clearing first keeps repeated loads from duplicating tiles.
            _alarmGroupTiles.Clear();
            _bereitschaftGroupTiles.Clear();

            var alarmCatalog = await LoadGroupCatalogAsync(http, "alarmierung");
            var bereitschaftCatalog = await LoadGroupCatalogAsync(http, "bereitschaft");
            var selection = await GetGroupSelectionAsync(http, dto.funkmelder_id);

            // Case-insensitive sets, so stored IDs match catalog IDs regardless of casing. A null
            // selection gives empty sets, and nothing is preselected by ID.
            var alarmSelected = new HashSet<string>(selection?.alarmierungsgruppe_ids ?? new(), StringComparer.OrdinalIgnoreCase);
            var bereitschaftSelected = new HashSet<string>(selection?.bereitschaftsgruppe_ids ?? new(), StringComparer.OrdinalIgnoreCase);

            foreach (var item in alarmCatalog)
            {
                var tile = new GroupTileVm
                {
                    gruppe_id = item.gruppe_id ?? "",
                    gruppe_name = item.gruppe_name ?? "",
                    gruppe_typ = item.gruppe_typ ?? "",
                    is_selected = alarmSelected.Contains(item.gruppe_id ?? "")
                };

                // Stored alarm IDs are authoritative whenever any exist. Only when there are none
                // do the older flags apply. For example, with selection null, a catalog item
                // "Tauchergruppe" and taucheralarmierung true, the tile starts selected.
                if ((selection == null || selection.alarmierungsgruppe_ids == null || selection.alarmierungsgruppe_ids.Count == 0) &&
                    LegacyAlarmGroupMatchesDto(item.gruppe_name, dto))
                {
                    tile.is_selected = true;
                }

                _alarmGroupTiles.Add(tile);
            }

            foreach (var item in bereitschaftCatalog)
            {
                var tile = new GroupTileVm
                {
                    gruppe_id = item.gruppe_id ?? "",
                    gruppe_name = item.gruppe_name ?? "",
                    gruppe_typ = item.gruppe_typ ?? "",
                    is_selected = bereitschaftSelected.Contains(item.gruppe_id ?? "")
                };

                // With no stored standby IDs, the record's single bereitschaftsgruppe name is
                // matched case-insensitively against catalog names. Every catalog item with that
                // name is selected.
                if ((selection == null || selection.bereitschaftsgruppe_ids == null || selection.bereitschaftsgruppe_ids.Count == 0) &&
                    !string.IsNullOrWhiteSpace(dto.bereitschaftsgruppe) &&
                    string.Equals(dto.bereitschaftsgruppe, item.gruppe_name, StringComparison.OrdinalIgnoreCase))
                {
                    tile.is_selected = true;
                }

                _bereitschaftGroupTiles.Add(tile);
            }
        }

        /// <summary>
        /// Reads the session user, fetches their Funkmelder, fills the fields, then loads the group
        /// tiles. Fields that are missing or blank show "—".
        /// </summary>
        private async Task LoadDataAsync()
        {
            try
            {
                var user = SessionState.CurrentUser;
                var http = _mainPage.CreateApiClient();

                List<FireDB.Models.FunkMelderReadDto>? mine = null;
                if (user != null && !string.IsNullOrWhiteSpace(user.MitgliedId))
                {
                    try
                    {
                        // Sent only when the user has a member ID. Without one, mine stays null
                        // and the popup shows placeholders.
                        var q = "funkmelder?zugewiesen_zu=" + Uri.EscapeDataString(user.MitgliedId) + "&pool=false";
                        mine = await http.GetFromJsonAsync<List<FireDB.Models.FunkMelderReadDto>>(q);
                        if (mine != null)
                        {
                            // Re-filters on the client, so only entries that are not pool and are
                            // assigned to exactly this member remain, whatever the server did with
                            // the query parameters.
                            mine = mine
                                .Where(x => x != null && !x.pool &&
                                            string.Equals(x.zugewiesen_zu, user.MitgliedId, StringComparison.OrdinalIgnoreCase))
                                .ToList();
                        }
                    }
                    catch
                    {
                        // fallback below
                    }
                }

                // Only the first match is shown. A failed request leaves mine null, so fm is null
                // too.
                var fm = mine?.FirstOrDefault();

                if (fm == null)
                {
                    EntFunkmelderId.Text = "—"; EntFunkmelderTyp.Text = "—"; EntZugewiesen.Text = "—"; EntOrtswehr.Text = "—";
                    _alarmGroupTiles.Clear();
                    _bereitschaftGroupTiles.Clear();
                    return;
                }

                EntFunkmelderId.Text = string.IsNullOrWhiteSpace(fm.funkmelder_id) ? "—" : fm.funkmelder_id;
                EntFunkmelderTyp.Text = string.IsNullOrWhiteSpace(fm.funkmelder_typ) ? "—" : fm.funkmelder_typ;
                EntOrtswehr.Text = string.IsNullOrWhiteSpace(fm.ortswehr_name) ? "—" : fm.ortswehr_name;

                // Pool records skip the name lookup. For others, a blank zugewiesen_zu still
                // resolves to "Pool".
                var label = fm.pool ? "Pool" : await ResolveMitgliedNameAsync(http, fm.zugewiesen_zu, user);
                EntZugewiesen.Text = label;

                await LoadGroupTilesAsync(http, fm);
            }
            catch (Exception ex)
            {
                // The alert is awaited before the fields reset. ShowErrorAsync does nothing when
                // no hosting page is found.
                await ShowErrorAsync("Funkmelder", ex.Message);
                EntFunkmelderId.Text = "—"; EntFunkmelderTyp.Text = "—"; EntZugewiesen.Text = "—"; EntOrtswehr.Text = "—";
                _alarmGroupTiles.Clear();
                _bereitschaftGroupTiles.Clear();
            }
        }

        private void OnCloseClicked(object sender, EventArgs e)
        {
            // Runs CloseAsync through the popup's Dispatcher.
            Dispatcher.Dispatch(async () => await CloseAsync());
        }

        /// <summary>
        /// Tile bound in the collection views. Only is_selected raises PropertyChanged; the other
        /// properties are set once when the tile is created.
        /// </summary>
        public sealed class GroupTileVm : System.ComponentModel.INotifyPropertyChanged
        {
            private bool _isSelected;
            public string gruppe_id { get; set; } = "";
            public string gruppe_name { get; set; } = "";
            public string gruppe_typ { get; set; } = "";

            public bool is_selected
            {
                get => _isSelected;
                set
                {
                    // Skipping equal values avoids redundant change notifications to bound views.
                    if (_isSelected == value) return;
                    _isSelected = value;
                    OnPropertyChanged();
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
                => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
