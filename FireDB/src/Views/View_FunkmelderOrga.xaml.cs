/*
 * Code-behind handlers for two group overlays (alarm and standby) and two placeholder overlays.
 * Adding passes a fixed kind string and the entry text to AddGroupAsync, then clears the entry.
 * Tapping a catalog item needs two action-sheet confirmations on the hosting page before
 * DeleteGroupAsync runs. Close and open handlers only toggle IsVisible.
 */
using FireDB.Shared;
using FireDB.Models;

namespace FireDB.Views;

public partial class View_FunkmelderOrga : ContentView, IOverlayAware
{
    private void OnCloseAlarmGroupOverlayClicked(object sender, EventArgs e) => OverlayAlarmGroups.IsVisible = false;
    private void OnCloseBereitschaftGroupOverlayClicked(object sender, EventArgs e) => OverlayBereitschaftGroups.IsVisible = false;

    private async void OnAddAlarmGroupClicked(object sender, EventArgs e)
    {
        // The entry is cleared only after the awaited call returns, so text stays if AddGroupAsync
        // throws.
        await AddGroupAsync("alarmierung", EntNewAlarmGroup.Text);
        EntNewAlarmGroup.Text = "";
    }

    private async void OnAddBereitschaftGroupClicked(object sender, EventArgs e)
    {
        await AddGroupAsync("bereitschaft", EntNewBereitschaftGroup.Text);
        EntNewBereitschaftGroup.Text = "";
    }

    private async void OnAlarmGroupCatalogItemTapped(object sender, Microsoft.Maui.Controls.TappedEventArgs e)
    {
        // Tap parameters that are not a group DTO are ignored.
        if (e.Parameter is not FunkmelderGruppeReadDto gruppe) return;
        // Without a hosting page no dialog can be shown, so the tap does nothing.
        var page = GetHostingPage(); if (page is null) return;
        // A cancelled or dismissed sheet returns something other than the button text, which stops
        // deletion.
        if (await page.DisplayActionSheet(gruppe.gruppe_name ?? "", "Abbrechen", null, ["Löschen"]) != "Löschen") return;
        if (await page.DisplayActionSheet($"{gruppe.gruppe_name} löschen?", "Abbrechen", null, ["Ja, löschen"]) != "Ja, löschen") return;
        await DeleteGroupAsync(gruppe);
    }

    private async void OnBereitschaftGroupCatalogItemTapped(object sender, Microsoft.Maui.Controls.TappedEventArgs e)
    {
        if (e.Parameter is not FunkmelderGruppeReadDto gruppe) return;
        var page = GetHostingPage(); if (page is null) return;
        if (await page.DisplayActionSheet(gruppe.gruppe_name ?? "", "Abbrechen", null, ["Löschen"]) != "Löschen") return;
        if (await page.DisplayActionSheet($"{gruppe.gruppe_name} löschen?", "Abbrechen", null, ["Ja, löschen"]) != "Ja, löschen") return;
        await DeleteGroupAsync(gruppe);
    }

    private void OnOpenPlaceholder1Clicked(object sender, EventArgs e) => OverlayPlaceholder1.IsVisible = true;
    private void OnOpenPlaceholder2Clicked(object sender, EventArgs e) => OverlayPlaceholder2.IsVisible = true;
    private void OnClosePlaceholder1Clicked(object sender, EventArgs e) => OverlayPlaceholder1.IsVisible = false;
    private void OnClosePlaceholder2Clicked(object sender, EventArgs e) => OverlayPlaceholder2.IsVisible = false;
}
