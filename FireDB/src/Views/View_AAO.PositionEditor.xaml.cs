/*
 * Part of the AAO view that runs two dialog-driven flows: opening the fullscreen theme settings as
 * a modal page after a permission check, and editing one position of a rule. The edit flow asks in
 * turn for rule, position, action, vehicle, strength, qualification profile, an optional server
 * target and a description, then sends everything in one update call. Cancelling the rule,
 * position, action, vehicle or target step returns without saving.
 */
using FireDB.Client.Api;
using FireDB.Helpers;
using FireDB.Services.Platform;
using FireDB.ViewModels.Aao;

namespace FireDB.Views;

public partial class View_AAO : ContentView
{
    private void Settings_Clicked(object sender, EventArgs e) => OpenFullscreenSettingsAsync();

    /// <summary>
    /// Returns void so the expression-bodied click handler can start it; nothing awaits its
    /// completion.
    /// </summary>
    async void OpenFullscreenSettingsAsync()
    {
        // The check runs before any page or API client is built, so a denied user only sees the
        // alert.
        if (!mainPage.CanAccessTarget("firedb.platform.settings.manage"))
        {
            await AaoDialogHost.Current.DisplayAlert(
                "Zugriff verweigert",
                "Für die Vollbild-Einstellungen fehlt die Berechtigung.",
                "OK");
            return;
        }

        var page = new FullscreenThemeSettingsPage(
            ServiceHelper.GetRequiredService<IFullscreenThemeProvider>(),
            new PlatformSettingsApiClient(mainPage.CreateApiClient()),
            true,
            false);
        // If no window or page exists, the settings page is built but never shown.
        var hostPage = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (hostPage != null)
            await hostPage.Navigation.PushModalAsync(new NavigationPage(page));
    }
    
    private async Task EditPositionAsync()
    {
        var row = await PickRuleAsync("Regel");
        if (row == null) return;

        var picked = await PickPositionAsync(row, "Position bearbeiten");
        if (picked == null) return;

        var action = await AaoDialogHost.Current.DisplayActionSheet("Action", "Abbrechen", null, "Add", "Replace", "Remove");
        if (action == "Abbrechen") return;

        // Remove skips the vehicle prompt and sends a null VehicleId.
        var position = action == "Remove" ? null : await PickVehicleAsync("Fahrzeug");
        if (action != "Remove" && position == null) return;

        // A null pick here does not stop the flow; the matching id is sent as null.
        var strength = await PickCatalogAsync(viewModel.Strengths, "Stärke", true);
        var qualification = await PickCatalogAsync(viewModel.QualificationProfiles, "Qualifikationsprofil", true);

        Guid? selectedTarget = null;
        // Replace and Remove need a target from the server list for this version and rule. The
        // chosen name maps back to the first target with that name, and a cancel or an unmatched
        // choice ends the flow.
        if (action != "Add")
        {
            var targets = await viewModel.GetValidTargetsAsync(viewModel.SelectedVersion!.AaoVersionId, row.RuleId);
            var choice = await AaoDialogHost.Current.DisplayActionSheet("Serverseitig gültiges Target", "Abbrechen", null, targets.Select(x => x.DisplayName).ToArray());
            var selected = choice;
            selectedTarget = targets.FirstOrDefault(x => x.DisplayName == selected)?.Id;
            if (selectedTarget == null) return;
        }

        // The prompt result is sent even if the prompt is cancelled.
        var text = await AaoDialogHost.Current.DisplayPromptAsync("Position", "Beschreibung", initialValue: "");
        // The picked position's Order is sent back unchanged.
        await viewModel.UpdatePositionAsync(viewModel.SelectedVersion!.AaoVersionId, row.RuleId, picked.PositionId, new
        {
            Order = picked.Order,
            VehicleId = position,
            StrengthId = strength?.Id,
            QualificationProfileId = qualification?.Id,
            Action = action,
            TargetId = selectedTarget,
            Description = text
        });
    }
}
