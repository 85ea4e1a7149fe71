using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.Controls;
using FireDB.Shared;
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Services;
using FireDB.Views.Popups;

namespace FireDB.Views
{
    public partial class View_FunkmelderOrga : ContentView, IOverlayAware
    {
        private readonly MainPage _mainPage;
        private readonly StoresHub _hub;
        private readonly IDataStoreStringId<FunkMelderReadDto, FunkMelderCreateDto, FunkMelderUpdateDto> _store;
        private readonly ObservableCollection<FunkmelderRowVm> _rows = [];
        private readonly ObservableCollection<AssignMemberRow> _members = [];
        private readonly ObservableCollection<FunkmelderGruppeReadDto> _alarmGroups = [];
        private readonly ObservableCollection<FunkmelderGruppeReadDto> _bereitschaftGroups = [];
        private List<FunkMelderReadDto> _all = [];
        private List<QuavivelMemberSummaryDto> _memberSummaries = [];
        private FunkMelderReadDto? _assignTarget;

        public View_FunkmelderOrga(MainPage mainPage, StoresHub hub, IDataStoreStringId<FunkMelderReadDto, FunkMelderCreateDto, FunkMelderUpdateDto> store)
        {
            InitializeComponent();
            _mainPage = mainPage;
            _hub = hub;
            _store = store;
            CvFunkmelder.ItemsSource = _rows;
            CvMitglieder.ItemsSource = _members;
            CvAlarmGroupCatalog.ItemsSource = _alarmGroups;
            CvBereitschaftGroupCatalog.ItemsSource = _bereitschaftGroups;
            // Not awaited; LoadAsync shows its own errors, so none escape from here.
            _ = LoadAsync();
        }

        /// <summary>
        /// True while any of the six overlays is visible.
        /// </summary>
        public bool IsOverlayOpen => OverlayNew.IsVisible || OverlayAssign.IsVisible || OverlayAlarmGroups.IsVisible
            || OverlayBereitschaftGroups.IsVisible || OverlayPlaceholder1.IsVisible || OverlayPlaceholder2.IsVisible;

        /// <summary>
        /// Hides every overlay and saves nothing that is open in them.
        /// </summary>
        public void CloseOverlaySafely()
        {
            OverlayNew.IsVisible = OverlayAssign.IsVisible = OverlayAlarmGroups.IsVisible = false;
            OverlayBereitschaftGroups.IsVisible = OverlayPlaceholder1.IsVisible = OverlayPlaceholder2.IsVisible = false;
        }

        private Page? GetHostingPage() => UiHost.GetHostPage(this);

        private string ResolveMitgliedName(string? mitgliedId)
        {
            var m = _memberSummaries.FirstOrDefault(x => x.MitgliedId == mitgliedId);
            // An unknown id shows as the raw id, and a null id shows as an empty string.
            return m is null ? mitgliedId ?? "" : new AssignMemberRow(m).DisplayName;
        }

        private async Task LoadAsync()
        {
            try
            {
                // The member summaries are loaded before ApplyFilter because display names come
                // from them. If a later step fails, _all may already hold the new list.
                _all = (await _store.GetAllAsync()).OrderBy(x => x.funkmelder_id).ToList();
                _memberSummaries = (await ServiceHelper.GetRequiredService<QuavivelMemberHttpStore>().GetSummariesAsync()).ToList();
                var ortswehren = await _mainPage.CreateApiClient().GetFromJsonAsync<List<OrtswehrRead>>("ortswehr/") ?? [];
                PickNewOrtswehr.ItemsSource = ortswehren.Select(x => x.ortswehr_name).ToList();
                ApplyFilter();
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Funkmelder", ex.Message, "OK");
            }
        }

        private void ApplyFilter()
        {
            // A blank or whitespace-only term matches every Funkmelder. Any other term matches
            // case-insensitively anywhere in the id.
            var term = (EntSearchId.Text ?? "").Trim();
            _rows.Clear();
            foreach (var f in _all.Where(x => term.Length == 0 || x.funkmelder_id.Contains(term, StringComparison.OrdinalIgnoreCase)))
                _rows.Add(new FunkmelderRowVm
                {
                    funkmelder_id = f.funkmelder_id,
                    funkmelder_typ = f.funkmelder_typ,
                    ortswehr_name = f.ortswehr_name,
                    display_person = f.pool ? "Pool" : ResolveMitgliedName(f.zugewiesen_zu)
                });
            LblListStatus.Text = $"{_rows.Count} Funkmelder";
        }

        private void EntSearchId_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();
        private void OnSearchClicked(object sender, EventArgs e) => ApplyFilter();
        private async void OnReloadClicked(object sender, EventArgs e) => await LoadAsync();

        private void OnOpenNewOverlayClicked(object sender, EventArgs e) => OverlayNew.IsVisible = true;
        private void OnOverlayNewCloseClicked(object sender, EventArgs e) => OverlayNew.IsVisible = false;
        private void OnOverlayAssignCloseClicked(object sender, EventArgs e) => OverlayAssign.IsVisible = false;

        private async void OnNewSaveClicked(object sender, EventArgs e)
        {
            try
            {
                // Empty inputs are sent as empty strings. The overlay closes and the inputs clear
                // only after the create succeeds.
                await _store.CreateAsync(new FunkMelderCreateDto
                {
                    funkmelder_id = EntNewId.Text?.Trim() ?? "",
                    funkmelder_typ = EntNewTyp.Text?.Trim() ?? "",
                    ortswehr_name = PickNewOrtswehr.SelectedItem?.ToString() ?? ""
                });
                OverlayNew.IsVisible = false;
                EntNewId.Text = EntNewTyp.Text = "";
                await LoadAsync();
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Funkmelder", ex.Message, "OK");
            }
        }

        private void OnFunkmelderSelected(object sender, SelectionChangedEventArgs e)
        {
            if (e.CurrentSelection.FirstOrDefault() is FunkmelderRowVm row)
                _ = ShowActionsAsync(row);
            // Clearing the selection lets the same row open its actions again. The resulting empty
            // selection fails the type check above.
            CvFunkmelder.SelectedItem = null;
        }

        private void OnFunkmelderClicked(object sender, TappedEventArgs e)
        {
            if ((sender as BindableObject)?.BindingContext is FunkmelderRowVm row)
                _ = ShowActionsAsync(row);
        }

        /// <summary>Edit / assign / pool / delete, as the hint text on the page names them.</summary>
        private async Task ShowActionsAsync(FunkmelderRowVm row)
        {
            // The row is looked up again in _all; if a reload has dropped it, nothing happens.
            var dto = _all.FirstOrDefault(x => x.funkmelder_id == row.funkmelder_id);
            var page = GetHostingPage();
            if (dto is null || page is null) return;
            // Cancel or dismissal matches no case below, so nothing is done.
            var action = await page.DisplayActionSheet(dto.funkmelder_id, "Abbrechen", null, ["Bearbeiten", "Zuweisen", "Pool", "Löschen"]);
            try
            {
                switch (action)
                {
                    case "Bearbeiten":
                        var popup = new Popup_FunkmelderEdit(_mainPage, dto, ResolveMitgliedName);
                        await _mainPage.ShowPopupAsync(popup);
                        // Reloads only if the popup reports a save.
                        if (popup.WasSaved) await LoadAsync();
                        break;
                    case "Zuweisen":
                        // The target stays set until the next "Zuweisen", and the overlay handler
                        // reads it from here.
                        _assignTarget = dto;
                        LblAssignHeader.Text = $"Mitglied für {dto.funkmelder_id} auswählen";
                        _members.Clear();
                        // Members are listed by Nachname, then Vorname.
                        foreach (var m in _memberSummaries.OrderBy(x => x.Nachname).ThenBy(x => x.Vorname)) _members.Add(new AssignMemberRow(m));
                        OverlayAssign.IsVisible = true;
                        break;
                    case "Pool":
                        // Pool sends zugewiesen_zu as null together with pool true.
                        await AssignAsync(dto, null, true);
                        break;
                    case "Löschen":
                        // Anything but the confirm option returns without deleting or reloading.
                        if (await page.DisplayActionSheet($"{dto.funkmelder_id} löschen?", "Abbrechen", null, ["Ja, löschen"]) != "Ja, löschen") return;
                        await _store.DeleteAsync(dto.funkmelder_id);
                        await LoadAsync();
                        break;
                }
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Funkmelder", ex.Message, "OK");
            }
        }

        private async void OnAssignMemberSelected(object sender, SelectionChangedEventArgs e)
        {
            // Ignores an empty selection and selections made before any target is chosen.
            if (e.CurrentSelection.FirstOrDefault() is not AssignMemberRow member || _assignTarget is null) return;
            try
            {
                await AssignAsync(_assignTarget, member.MitgliedId, false);
                // The overlay closes only after the assignment went through.
                OverlayAssign.IsVisible = false;
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Funkmelder", ex.Message, "OK");
            }
        }

        private async Task AssignAsync(FunkMelderReadDto dto, string? mitgliedId, bool pool)
        {
            // Both fields are always sent. The id is escaped because it forms part of the path.
            var resp = await _mainPage.CreateApiClient().PatchAsJsonAsync($"funkmelder/{Uri.EscapeDataString(dto.funkmelder_id)}", new { zugewiesen_zu = mitgliedId, pool });
            await ApiErrorHelper.EnsureSuccessWithMessageAsync(resp);
            // Reloads only if the response check returns normally; callers catch what it throws.
            await LoadAsync();
        }

        private async void OnOpenAlarmGroupOverlayClicked(object sender, EventArgs e)
        {
            await LoadGroupsAsync("alarmierung");
            // The overlay opens even when loading fails, since LoadGroupsAsync shows the error
            // itself.
            OverlayAlarmGroups.IsVisible = true;
        }

        private async void OnOpenBereitschaftGroupOverlayClicked(object sender, EventArgs e)
        {
            await LoadGroupsAsync("bereitschaft");
            OverlayBereitschaftGroups.IsVisible = true;
        }

        private async Task LoadGroupsAsync(string gruppeTyp)
        {
            try
            {
                var items = await _mainPage.CreateApiClient().GetFromJsonAsync<List<FunkmelderGruppeReadDto>>(
                    $"funkmelder-gruppen?gruppe_typ={Uri.EscapeDataString(gruppeTyp)}") ?? [];
                // Any type other than "alarmierung" fills the Bereitschaft list.
                var target = gruppeTyp == "alarmierung" ? _alarmGroups : _bereitschaftGroups;
                target.Clear();
                foreach (var item in items.OrderBy(x => x.sort_order).ThenBy(x => x.gruppe_name)) target.Add(item);
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Funkmelder-Gruppen", ex.Message, "OK");
            }
        }

        /// <summary>A blank name adds nothing; a new group is sorted after the existing ones of its type.</summary>
        private async Task AddGroupAsync(string gruppeTyp, string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            var target = gruppeTyp == "alarmierung" ? _alarmGroups : _bereitschaftGroups;
            try
            {
                var resp = await _mainPage.CreateApiClient().PostAsJsonAsync("funkmelder-gruppen", new FunkmelderGruppeCreateDto
                {
                    gruppe_typ = gruppeTyp,
                    gruppe_name = name.Trim(),
                    sort_order = target.Count == 0 ? 1 : target.Max(x => x.sort_order) + 1
                });
                await ApiErrorHelper.EnsureSuccessWithMessageAsync(resp);
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Funkmelder-Gruppen", ex.Message, "OK");
            }
            // Reloads even after a failed post, so the list matches the server.
            await LoadGroupsAsync(gruppeTyp);
        }

        private async Task DeleteGroupAsync(FunkmelderGruppeReadDto gruppe)
        {
            try
            {
                var resp = await _mainPage.CreateApiClient().DeleteAsync($"funkmelder-gruppen/{Uri.EscapeDataString(gruppe.gruppe_id)}");
                await ApiErrorHelper.EnsureSuccessWithMessageAsync(resp);
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Funkmelder-Gruppen", ex.Message, "OK");
            }
            // The reload uses the deleted group's own type and also runs after a failure.
            await LoadGroupsAsync(gruppe.gruppe_typ);
        }
    }
}
