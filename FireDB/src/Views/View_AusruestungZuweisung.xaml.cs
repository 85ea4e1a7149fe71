using FireDB;
using FireDB.Models;
using FireDB.Services;
#if WINDOWS
using Microsoft.Maui.Hosting;
#endif

namespace FireDB.Views;

public partial class View_AusruestungZuweisung : ContentView
{
    private async void CvMemberPick_SelectionChanged(object? s, SelectionChangedEventArgs e)
    {
        var cv = s as CollectionView ?? FindView<CollectionView>("CvMemberPick");
        if (_pendingAssignRow == null)
        {
            if (cv != null) cv.SelectedItem = null;
            return;
        }

        var sel = e.CurrentSelection?.FirstOrDefault() as MitgliedListItem;
        if (sel == null)
        {
            if (cv != null) cv.SelectedItem = null;
            return;
        }

        await AssignFromPoolToMemberAsync(sel);
    }

    private async Task AssignFromPoolToMemberAsync(MitgliedListItem sel)
    {
        try
        {
            var body = new AssignFromPoolBody
            {
                gruppe = _pendingAssignRow!.gruppe,
                typ = _pendingAssignRow.typ,
                hersteller = _pendingAssignRow.hersteller,
                modell = _pendingAssignRow.modell,
                groesse = _pendingAssignRow.groesse,
                barcode = _pendingAssignRow.barcode,
                mitglied_id = sel.Id
            };
            var res = await _items.AssignFromPoolAsync(body);
            if (res == null)
            {
                await UiHost.DisplayAlertAsync("Info", "Kein passendes Item im Pool gefunden.", "OK");
                return;
            }
            await ReloadPoolAsync();
            _selectedMitgliedId = sel.Id;
            _selectedMitgliedName = sel.Name;
            await LoadMitgliedOverlayAsync(sel.Id, sel.Name);
        }
        catch (Exception ex)
        {
            await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
        }
        finally
        {
            var cv = FindView<CollectionView>("CvMemberPick");
            if (cv != null) cv.SelectedItem = null;
            var ov = FindView<Grid>("OverlayMemberPick");
            if (ov != null) ov.IsVisible = false;
            _pendingAssignRow = null;
        }
    }

    private void OverlayMemberPick_Close(object? s, EventArgs e)
    {
        var ov = FindView<Grid>("OverlayMemberPick");
        if (ov != null) ov.IsVisible = false;
        _pendingAssignRow = null;
    }

    private async void OverlayToPool_Clicked(object? s, EventArgs e)
    {
        if (s is not Button b || b.BindingContext is not ItemDto it) return;
        var ok = await _items.ReturnToPoolAsync(it.item_id.ToString());
        if (ok)
        {
            await ReloadPoolAsync();
            if (_selectedMitgliedId != null && _selectedMitgliedName != null)
                await LoadMitgliedOverlayAsync(_selectedMitgliedId, _selectedMitgliedName);
        }
    }

    private async void OverlayDelete_Clicked(object? s, EventArgs e)
    {
        if (s is not Button b || b.BindingContext is not ItemDto row) return;
        if (!await UiHost.DisplayAlertAsync("Löschen?", "Teil dauerhaft löschen?", "Ja", "Nein")) return;
        if (await _items.DeleteItemAsync(row.item_id.ToString()))
        {
            await ReloadPoolAsync();
            if (_selectedMitgliedId != null && _selectedMitgliedName != null)
                await LoadMitgliedOverlayAsync(_selectedMitgliedId, _selectedMitgliedName);
        }
    }

    private async void AssignedReassign_Clicked(object? s, EventArgs e)
    {
        if (s is not Button b || b.BindingContext is not ItemDto it) return;
        if (it.placement?.location_type == "pool")
        {
            if (_selectedMitgliedId == null)
            {
                await UiHost.DisplayAlertAsync("Hinweis", "Bitte rechts ein Mitglied auswählen.", "OK");
                return;
            }
            var body = new AssignFromPoolBody
            {
                gruppe = it.gruppe,
                typ = it.typ,
                hersteller = it.hersteller,
                modell = it.modell,
                groesse = it.groesse,
                barcode = it.barcode,
                mitglied_id = _selectedMitgliedId
            };
            await _items.AssignFromPoolAsync(body);
        }
        else
        {
            await _items.ReturnToPoolAsync(it.item_id.ToString());
        }

        await DoBarcodeSearchAsync();
        await ReloadPoolAsync();
        if (_selectedMitgliedId != null && _selectedMitgliedName != null)
            await LoadMitgliedOverlayAsync(_selectedMitgliedId, _selectedMitgliedName);
    }

    private void BtnBarcodeSwitch_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_DienstkleidungOrga(_mainPage, _hub));
    }

    private T? FindView<T>(string name) where T : class
        => this.FindByName<T>(name);

    private async Task<IReadOnlyList<QuavivelMemberSummaryDto>> GetMemberSummariesAsync(bool forceRefresh = false)
    {
        if (forceRefresh || _memberSummaries.Count == 0)
        {
            var list = await _memberStore.GetSummariesAsync();
            _memberSummaries = list.ToList();
        }

        return _memberSummaries;
    }
}
