/*
 * Lets the user maintain member groups: pick an existing group or start a new one, move members
 * between an available list and a selected list, then save or delete through the group store. The
 * constructor starts a load of the group names into the picker and of the member summaries, then
 * opens an empty draft. _rightMembers holds the group's members, _leftMembers is rebuilt from
 * _allMembers minus those and filtered by the search text, and RefreshUi pushes both lists to the
 * views. _isDraftNew decides whether saving creates or updates. Code that sets the picker index
 * detaches SelectedIndexChanged first, so the handler does not start a second detail load.
 */
using FireDB.Services;
using FireDB.Helpers;
using FireDB.Models;

namespace FireDB.Views;

public partial class View_MitgliedGruppe : ContentView
{
    private readonly MainPage _mainPage;
    private readonly MitgliedGruppenStore _storeGruppen;
    private readonly QuavivelMemberHttpStore _memberStore;

    /// <summary>
    /// Kept in the same order as the picker items, so PickerGruppe.SelectedIndex indexes straight
    /// into this list.
    /// </summary>
    private List<GruppeListDto> _gruppen = new();
    private GruppeDetailDto? _loadedGroupDetail;

    /// <summary>
    /// Holds only members with a non-blank MitgliedId, sorted by Nachname then Vorname; both member
    /// lists are drawn from it.
    /// </summary>
    private List<QuavivelMemberSummaryDto> _allMembers = new();
    private List<QuavivelMemberSummaryDto> _leftMembers = new();
    private List<QuavivelMemberSummaryDto> _rightMembers = new();

    /// <summary>
    /// True until a group's detail has been loaded; it chooses create or update on save and gates
    /// the delete button.
    /// </summary>
    private bool _isDraftNew = true;
    private string _search = "";

    public View_MitgliedGruppe(MainPage mainPage, MitgliedGruppenStore storeGruppen)
    {
        InitializeComponent();
        _mainPage = mainPage;
        _storeGruppen = storeGruppen;
        _memberStore = ServiceHelper.GetRequiredService<QuavivelMemberHttpStore>();
        // The constructor cannot await, so the task is discarded; LoadAsync catches its own
        // exceptions and shows them in an alert.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // Detached so that replacing ItemsSource and setting the index to -1 does not run the
            // handler.
            PickerGruppe.SelectedIndexChanged -= PickerGruppe_SelectedIndexChanged;
            _gruppen = await _storeGruppen.GetGroupsAsync();
            PickerGruppe.ItemsSource = _gruppen.Select(g => g.name).ToList();
            PickerGruppe.SelectedIndex = -1;
            PickerGruppe.SelectedIndexChanged += PickerGruppe_SelectedIndexChanged;

            var rows = await _memberStore.GetSummariesAsync();
            _allMembers = rows
                .Where(m => !string.IsNullOrWhiteSpace(m.MitgliedId))
                .OrderBy(m => m.Nachname)
                .ThenBy(m => m.Vorname)
                .ToList();

            // LoadAsync also runs after a delete, so this clears any form state left from the
            // deleted group.
            StartNewDraft();
            RefreshUi();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Mitglied Gruppen", "Laden fehlgeschlagen: " + ex.Message, "OK");
        }
    }

    private void StartNewDraft()
    {
        _isDraftNew = true;
        _loadedGroupDetail = null;
        EntGroupName.Text = "";
        _rightMembers = new List<QuavivelMemberSummaryDto>();
        RebuildLeftList();
    }

    private async void PickerGruppe_SelectedIndexChanged(object? sender, EventArgs e)
    {
        try
        {
            // An index of -1 means nothing is picked, which resets the form to an empty new draft.
            if (PickerGruppe.SelectedIndex < 0)
            {
                StartNewDraft();
                RefreshUi();
                return;
            }

            if (PickerGruppe.SelectedIndex >= _gruppen.Count) return;

            var selected = _gruppen[PickerGruppe.SelectedIndex];
            var detail = await _storeGruppen.GetGroupAsync(selected.gruppe_id);
            // A response for a group that is no longer picked is dropped.
            if (PickerGruppe.SelectedIndex < 0 || PickerGruppe.SelectedIndex >= _gruppen.Count ||
                _gruppen[PickerGruppe.SelectedIndex].gruppe_id != selected.gruppe_id) return;
            _loadedGroupDetail = detail;
            // On a null detail the form keeps its fields and _isDraftNew keeps its value.
            if (_loadedGroupDetail is null) return;

            _isDraftNew = false;
            EntGroupName.Text = _loadedGroupDetail.name;

            // A null id list counts as an empty group; ids with no matching entry in _allMembers
            // are not shown.
            var ids = new HashSet<string>(_loadedGroupDetail.mitglied_ids ?? new List<string>());
            _rightMembers = _allMembers
                .Where(m => !string.IsNullOrWhiteSpace(m.MitgliedId) && ids.Contains(m.MitgliedId!))
                .OrderBy(m => m.Nachname)
                .ThenBy(m => m.Vorname)
                .ToList();

            RebuildLeftList();
            RefreshUi();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Mitglied Gruppen", ex.Message, "OK");
        }
    }

    private void CvLeft_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (e.CurrentSelection?.FirstOrDefault() is not QuavivelMemberSummaryDto selected) return;

            // Clearing the selection lets the same row be tapped again; it raises SelectionChanged
            // with an empty selection, which the type check above returns from.
            CvLeft.SelectedItem = null;
            if (string.IsNullOrWhiteSpace(selected.MitgliedId)) return;

            // Matches by id so the same member is not added twice.
            if (!_rightMembers.Any(x => x.MitgliedId == selected.MitgliedId))
                _rightMembers.Add(selected);

            // Re-sorted because Add appends at the end.
            _rightMembers = _rightMembers
                .OrderBy(m => m.Nachname)
                .ThenBy(m => m.Vorname)
                .ToList();

            RebuildLeftList();
            RefreshUi();
        }
        catch { }
    }

    private void CvRight_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (e.CurrentSelection?.FirstOrDefault() is not QuavivelMemberSummaryDto selected) return;

            CvRight.SelectedItem = null;
            // Removes by id, so every entry with that id leaves the group.
            _rightMembers.RemoveAll(x => x.MitgliedId == selected.MitgliedId);

            RebuildLeftList();
            RefreshUi();
        }
        catch { }
    }

    private void RebuildLeftList()
    {
        // A set gives constant-time lookups while filtering all members.
        var rightIds = new HashSet<string>(
            _rightMembers.Where(m => !string.IsNullOrWhiteSpace(m.MitgliedId)).Select(m => m.MitgliedId!)
        );

        IEnumerable<QuavivelMemberSummaryDto> left = _allMembers
            .Where(m => !string.IsNullOrWhiteSpace(m.MitgliedId) && !rightIds.Contains(m.MitgliedId!));

        if (!string.IsNullOrWhiteSpace(_search))
        {
            // For example, a search of " AB " becomes "ab" and keeps any member whose "Nachname
            // Vorname", Dienstgrad or Abteilung contains "ab" in any case.
            var q = _search.Trim().ToLowerInvariant();
            left = left.Where(m =>
                (m.Nachname + " " + m.Vorname).ToLowerInvariant().Contains(q) ||
                (m.Dienstgrad ?? "").ToLowerInvariant().Contains(q) ||
                (m.Abteilung ?? "").ToLowerInvariant().Contains(q)
            );
        }

        _leftMembers = left
            .OrderBy(m => m.Nachname)
            .ThenBy(m => m.Vorname)
            .ToList();
    }

    private void RefreshUi()
    {
        // Setting null first makes the view rebind, because a List raises no change events and
        // _rightMembers may still be the same instance after RemoveAll.
        CvLeft.ItemsSource = null;
        CvLeft.ItemsSource = _leftMembers;

        CvRight.ItemsSource = null;
        CvRight.ItemsSource = _rightMembers;

        // Delete is enabled only when a loaded group is picked.
        BtnDelete.IsEnabled = !_isDraftNew && PickerGruppe.SelectedIndex >= 0;
    }

    private void SearchBar_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Null text counts as empty, which turns the filter off.
        _search = e.NewTextValue ?? "";
        RebuildLeftList();
        RefreshUi();
    }

    private void BtnNew_Clicked(object? sender, EventArgs e)
    {
        // The handler is detached so the reset to -1 does not run it; the draft is reset
        // explicitly below.
        PickerGruppe.SelectedIndexChanged -= PickerGruppe_SelectedIndexChanged;
        PickerGruppe.SelectedIndex = -1;
        PickerGruppe.SelectedIndexChanged += PickerGruppe_SelectedIndexChanged;

        StartNewDraft();
        RefreshUi();
    }

    private async void BtnSave_Clicked(object? sender, EventArgs e)
    {
        try
        {
            var name = (EntGroupName.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                await _mainPage.DisplayAlert("Mitglied Gruppen", "Bitte einen Gruppennamen eingeben.", "OK");
                return;
            }

            // Blank ids are skipped and Distinct removes repeats before the list is sent.
            var ids = _rightMembers
                .Where(m => !string.IsNullOrWhiteSpace(m.MitgliedId))
                .Select(m => m.MitgliedId!)
                .Distinct()
                .ToList();

            if (_isDraftNew)
            {
                var created = await _storeGruppen.CreateAsync(new GruppeCreateDto
                {
                    name = name,
                    mitglied_ids = ids
                });

                await _mainPage.DisplayAlert("OK", "Gruppe erstellt.", "OK");
                // Reloading puts the new group into the picker, selects it and loads it, which
                // ends the draft state.
                await ReloadGroupsAndSelectAsync(created.gruppe_id);
                return;
            }

            // Guards an update with no valid picker index.
            if (PickerGruppe.SelectedIndex < 0 || PickerGruppe.SelectedIndex >= _gruppen.Count)
            {
                await _mainPage.DisplayAlert("Mitglied Gruppen", "Keine Gruppe ausgewählt.", "OK");
                return;
            }

            var selected = _gruppen[PickerGruppe.SelectedIndex];
            await _storeGruppen.UpdateAsync(selected.gruppe_id, new GruppeUpdateDto
            {
                name = name,
                mitglied_ids = ids
            });

            await _mainPage.DisplayAlert("OK", "Gruppe gespeichert.", "OK");
            await ReloadGroupsAndSelectAsync(selected.gruppe_id);
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Mitglied Gruppen", "Speichern fehlgeschlagen: " + ex.Message, "OK");
        }
    }

    private async Task ReloadGroupsAndSelectAsync(string gruppeId)
    {
        // Detached while the list and index are replaced, so the group is loaded once, by
        // LoadSelectedAfterProgrammaticPickAsync, and not also by the handler.
        PickerGruppe.SelectedIndexChanged -= PickerGruppe_SelectedIndexChanged;

        _gruppen = await _storeGruppen.GetGroupsAsync();
        PickerGruppe.ItemsSource = _gruppen.Select(g => g.name).ToList();

        // FindIndex returns -1 if the id is not in the reloaded list, which leads to a new empty
        // draft.
        int idx = _gruppen.FindIndex(g => g.gruppe_id == gruppeId);
        PickerGruppe.SelectedIndex = idx;

        PickerGruppe.SelectedIndexChanged += PickerGruppe_SelectedIndexChanged;

        await LoadSelectedAfterProgrammaticPickAsync();
    }

    /// <summary>
    /// Does the same as the picker handler but has no check for a stale response; exceptions go to
    /// the caller, whose catch shows them in an alert.
    /// </summary>
    private async Task LoadSelectedAfterProgrammaticPickAsync()
    {
        if (PickerGruppe.SelectedIndex < 0 || PickerGruppe.SelectedIndex >= _gruppen.Count)
        {
            StartNewDraft();
            RefreshUi();
            return;
        }

        var selected = _gruppen[PickerGruppe.SelectedIndex];
        _loadedGroupDetail = await _storeGruppen.GetGroupAsync(selected.gruppe_id);
        if (_loadedGroupDetail is null) return;

        _isDraftNew = false;
        EntGroupName.Text = _loadedGroupDetail.name;

        var ids = new HashSet<string>(_loadedGroupDetail.mitglied_ids ?? new List<string>());
        _rightMembers = _allMembers
            .Where(m => !string.IsNullOrWhiteSpace(m.MitgliedId) && ids.Contains(m.MitgliedId!))
            .OrderBy(m => m.Nachname)
            .ThenBy(m => m.Vorname)
            .ToList();

        RebuildLeftList();
        RefreshUi();
    }

    private async void BtnDelete_Clicked(object? sender, EventArgs e)
    {
        // Deleting needs a loaded group and a valid picker index.
        if (_isDraftNew || PickerGruppe.SelectedIndex < 0 || PickerGruppe.SelectedIndex >= _gruppen.Count)
        {
            await _mainPage.DisplayAlert("Mitglied Gruppen", "Keine Gruppe ausgewählt.", "OK");
            return;
        }

        var selected = _gruppen[PickerGruppe.SelectedIndex];
        // The call returns true when "Ja" is chosen and false for "Nein".
        var confirm = await _mainPage.DisplayAlert(
            "Wirklich löschen?",
            $"Gruppe \"{selected.name}\" löschen?",
            "Ja",
            "Nein"
        );
        if (!confirm) return;

        try
        {
            await _storeGruppen.DeleteAsync(selected.gruppe_id);
            await _mainPage.DisplayAlert("OK", "Gruppe gelöscht.", "OK");
            // A full reload refreshes the picker, sets it to -1 and opens a new draft.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Mitglied Gruppen", "Löschen fehlgeschlagen: " + ex.Message, "OK");
        }
    }
}
