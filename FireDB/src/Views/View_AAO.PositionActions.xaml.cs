/*
 * Runs two dialog flows for the AAO view: adding, replacing or removing a position in a matrix
 * rule, and searching or administering an entity list. Both gather choices through
 * AaoDialogHost.Current sheets and prompts, map the chosen display text back to an item, and pass
 * the result to viewModel methods. Cancelling the action or target sheet returns before anything
 * is saved.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using FireDB.Shared.DTOs.Aao;
using FireDB.ViewModels.Aao;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public partial class View_AAO
{
    private async Task ApplySelectedPositionActionAsync(AaoMatrixRowPresentation row)
    {
        // Only special-scope rows offer a choice of action; every other row adds directly.
        var action = row.IsSpecialScope
            ? await AaoDialogHost.Current!.DisplayActionSheet("Positionsaktion", "Abbrechen", null, "Add", "Replace", "Remove")
            : "Add";
        if (action == "Abbrechen")
            return;
        // Remove needs no vehicle, while Add or Replace stops if no vehicle is picked.
        Guid? vehicle = action == "Remove" ? null : await PickVehicleAsync("Fahrzeug");
        if (vehicle is null && action != "Remove")
            return;
        // Strength and qualification may stay unpicked, so their Ids are then sent as null.
        var strength = await PickCatalogAsync(viewModel.Strengths, "Stärke", true);
        var quals = await PickCatalogAsync(viewModel.QualificationProfiles, "Mindestqualifikation", true);
        Guid? targetId = null;
        if (action != "Add")
        {
            // Replace and Remove must name a position that already exists in this rule.
            var targets = await viewModel.GetValidTargetsAsync(viewModel.SelectedVersion!.AaoVersionId, row.RuleId);
            var selectedTarget = await AaoDialogHost.Current!.DisplayActionSheet("Zu ersetzende Position", "Abbrechen", null, targets.Select(x => x.DisplayName).ToArray());
            // The first target with the chosen name wins, and a cancelled or unmatched choice
            // gives null.
            targetId = targets.FirstOrDefault(x => x.DisplayName == selectedTarget)?.Id;
            if (targetId is null)
                return;
        }

        await viewModel.CreatePositionAsync(viewModel.SelectedVersion!.AaoVersionId, row.RuleId, new
        {
            SortOrder = row.Cells.Count + 1,
            VehicleId = vehicle,
            StrengthId = strength?.Id,
            QualificationProfileId = quals?.Id,
            Action = action,
            TargetPositionId = targetId,
            Note = ""
        });
    }

    private async Task ShowEntityAdministrationAsync(string resource, string area)
    {
        var items = await viewModel.GetEntitiesAsync(resource);
        // The location and scope resources use location rights, and all others use catalog rights.
        var canManage = resource == "einsatzorte" || resource == "geltungsbereiche"
            ? viewModel.CanManageLocations
            : viewModel.CanManageCatalogs;
        string[] actions = canManage ? ["Suchen", "Neu", "Bearbeiten", "Deaktivieren"] : ["Suchen"];
        // Only the first 12 items are listed after the actions, and picking one of them triggers
        // nothing below.
        string selected = await AaoDialogHost.Current!.DisplayActionSheet($"{area} · {items.Count} Einträge", "Schließen", null, actions.Concat(items.Take(12).Select(x => x.DisplayName)).ToArray());
        if (selected == "Suchen")
        {
            var query = await AaoDialogHost.Current!.DisplayPromptAsync(area, "Suchtext", "OK", "Cancel", initialValue: "");
            // A cancelled prompt yields an empty query, which matches every item.
            string[] hits = items.Where(x => x.DisplayName.Contains(query ?? "", StringComparison.CurrentCultureIgnoreCase)).Select(x => x.DisplayName).ToArray();
            await AaoDialogHost.Current!.DisplayAlert("Suchergebnis", hits.Length == 0 ? "Keine Treffer" : string.Join("\n", hits), "OK");
        }
        else if (selected == "Neu")
            await EditCatalogAsync(resource, null);
        else if (selected == "Bearbeiten")
        {
            var name = await AaoDialogHost.Current!.DisplayActionSheet("Eintrag bearbeiten", "Abbrechen", null, items.Select(x => x.DisplayName).ToArray());
            var item = items.FirstOrDefault(x => x.DisplayName == name);
            if (item is not null) await EditCatalogAsync(resource, item);
        }
        else if (selected == "Deaktivieren")
        {
            // Only active items are offered for deactivation.
            var name = await AaoDialogHost.Current!.DisplayActionSheet("Eintrag deaktivieren", "Abbrechen", null, items.Where(x => x.IsActive).Select(x => x.DisplayName).ToArray());
            var item = items.FirstOrDefault(x => x.DisplayName == name);
            if (item?.Id is Guid id)
            {
                await viewModel.DeactivateEntityAsync(resource, id);
                // Reloads the view model so that later lists show the deactivated state.
                await viewModel.LoadAsync();
                await AaoDialogHost.Current!.DisplayAlert(area, "Eintrag deaktiviert.", "OK");
            }
        }
    }
}
