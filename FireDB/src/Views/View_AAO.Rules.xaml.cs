/*
 * Dialog-driven editing of AAO rules, their vehicle positions and the requirements of a
 * qualification profile. Each flow asks the user through AaoDialogHost.Current, one sheet, prompt
 * or alert at a time, and stops early on a cancel, a null pick or a declined confirmation. Only
 * then does it pass the collected values to a viewModel method. Rule and position calls use
 * viewModel.SelectedVersion with the null-forgiving operator, so a version must already be
 * selected. ConfigureSequenceAsync and ManageRequirementsAsync repeat until an exit choice and
 * reload their data on each pass, so every sheet shows the state after the previous change.
 */
using System.Text.Json;
using System.Windows.Input;
using FireDB.Client.Api;
using FireDB.Client.Json;
using FireDB.ViewModels;
using FireDB.ViewModels.Aao;
using FireDB.Shared.DTOs.Aao;
using Button = Microsoft.Maui.Controls.Button;
using Grid = Microsoft.Maui.Controls.Grid;
using ContentView = Microsoft.Maui.Controls.ContentView;
namespace FireDB.Views;

public partial class View_AAO : ContentView
{
    private async Task EditRuleAsync()
    {
        AaoMatrixRowPresentation? row = await PickRuleAsync("Regel bearbeiten");
        if (row is null)
            return;
        // The "Abbrechen" label or a null from dismissing the sheet aborts; any other result is
        // sent on as merge_strategy.
        string strategy = await AaoDialogHost.Current.DisplayActionSheet(
            "Merge Strategy", "Abbrechen", null, "Base", "Supplement", "Replace");
        if (strategy is null || strategy == "Abbrechen")
            return;
        // A cancelled prompt aborts the edit without saving the rule.
        string? prioText = await AaoDialogHost.Current.DisplayPromptAsync(
            "Regel", "Priorität", "OK", "Cancel", null, keyboard: Keyboard.Numeric, initialValue: "0");
        if (prioText is null)
            return;
        // Cancelling this prompt does not abort; the null description is sent with the rule.
        string? description = await AaoDialogHost.Current.DisplayPromptAsync(
            "Regel", "Beschreibung", "OK", "Cancel", null);
        // A failed parse leaves priority at 0, so entering "abc" or clearing the field saves
        // priority 0 rather than aborting.
        _ = int.TryParse(prioText, out int priority);
        // The anonymous object copies the schadenart, zeitraum and scope ids unchanged from the
        // picked row, so only strategy, priority and description can change here.
        await viewModel.UpdateRuleAsync(
            viewModel.SelectedVersion!.AaoVersionId,
            row.RuleId,
            new
            {
                schadenart_id = row.SchadenartId,
                zeitraum_id = row.ZeitraumId,
                scope_id = row.ScopeId,
                merge_strategy = strategy,
                priority,
                description
            });
    }

    private async Task DeleteRuleAsync()
    {
        AaoMatrixRowPresentation? row = await PickRuleAsync("Regel löschen");
        if (row is null)
            return;
        // DisplayAlert yields true only for the "Löschen" button.
        var confirm = await AaoDialogHost.Current.DisplayAlert(
            "Regel löschen", $"{row.DamageText} wirklich aus dem Entwurf entfernen?", "Löschen", "Abbrechen");
        if (!confirm)
            return;
        await viewModel.DeleteRuleAsync(viewModel.SelectedVersion!.AaoVersionId, row.RuleId);
    }

    private async Task AddPositionAsync()
    {
        // The picked rule is handed to the repeating sequence editor rather than adding a single
        // position directly.
        var row = await PickRuleAsync("Position zu Regel");
        if (row is not null)
            await ConfigureSequenceAsync(row);
    }

    private async Task ConfigureSequenceAsync(AaoMatrixRowPresentation row)
    {
        while (true)
        {
        // The matrix is reloaded before each sheet so the listing reflects the change made on the
        // previous pass.
        await viewModel.LoadPlanMatrixAsync();
        // The row is looked up again by RuleId in the fresh MatrixRows; First throws if the rule
        // is no longer in the reloaded matrix.
        row = viewModel.MatrixRows.First(x => x.RuleId == row.RuleId);
        // Builds one line per cell, for example "1. vehicle · strength · qualifications", shown in
        // the sheet title.
        var sequence = string.Join("\n", row.Cells.Select(x =>
            $"{x.Order}. {x.EffectiveVehicle} · {x.Strength} · {x.Qualifications}"));
        var action = await AaoDialogHost.Current.DisplayActionSheet(
            $"Ausrückefolge konfigurieren\n{row.DamageText} · {row.TimeText} · {row.ScopeText}\n{sequence}",
            "Speichern", null,
            "Position hinzufügen",
            "Position hoch",
            "Position runter",
            "Position entfernen");

        // "Speichern" is the sheet's cancel button and the only way out of the loop; each action
        // below has already been passed to the view model.
        if (action == "Speichern")
            return;

        if (action == "Position hinzufügen")
        {
            await ApplySelectedPositionActionAsync(row);
            continue;
        }

        if (action == "Position hoch")
        {
            await MovePositionForRuleAsync(row, -1);
            continue;
        }

        if (action == "Position runter")
        {
            await MovePositionForRuleAsync(row, 1);
            continue;
        }

        // A result matching none of these labels, such as a dismissed sheet, reaches the end of
        // the loop and the sheet is shown again.
        if (action == "Position entfernen")
        {
            await DeletePositionForRuleAsync(row);
            continue;
        }
        }
    }

    private async Task MovePositionForRuleAsync(AaoMatrixRowPresentation row, int delta)
    {
        var cell = await PickPositionAsync(row, delta < 0 ? "Position hoch" : "Position runter");
        if (cell is null)
            return;
        // The full ordered list of position ids is rebuilt so the reorder call receives the
        // complete new sequence.
        var positions = row.Cells
            .OrderBy(x => x.Order)
            .Select(x => x.PositionId)
            .ToList();
        int index = positions.IndexOf(cell.PositionId);
        // For positions [A, B, C], picking B with delta -1 gives index 1 and target 0, so [B, A,
        // C] is sent.
        int target = index + delta;
        // Moving the first position up or the last one down leaves the order unchanged and makes
        // no call.
        if (target < 0 || target >= positions.Count)
            return;
        (positions[index], positions[target]) = (positions[target], positions[index]);
        await viewModel.ReorderPositionsAsync(
            viewModel.SelectedVersion!.AaoVersionId, row.RuleId, positions);
    }

    private async Task DeletePositionForRuleAsync(AaoMatrixRowPresentation row)
    {
        var cell = await PickPositionAsync(row, "Position entfernen");
        if (cell is null)
            return;
        // The position's VehicleText is shown as the alert message.
        var confirm = await AaoDialogHost.Current.DisplayAlert(
            "Position entfernen", cell.VehicleText, "Entfernen", "Abbrechen");
        if (!confirm)
            return;
        await viewModel.DeletePositionAsync(
            viewModel.SelectedVersion!.AaoVersionId, row.RuleId, cell.PositionId);
    }

    private async Task DeletePositionAsync()
    {
        // Unlike the sequence editor, this path picks the rule itself and uses that row without
        // reloading the matrix.
        var row = await PickRuleAsync("Regel");
        if (row is null)
            return;

        var cell = await PickPositionAsync(row, "Position löschen");
        if (cell is null)
            return;

        var confirm = await AaoDialogHost.Current.DisplayAlert(
            "Position löschen", cell.VehicleText, "Löschen", "Abbrechen");
        if (!confirm)
            return;

        await viewModel.DeletePositionAsync(viewModel.SelectedVersion!.AaoVersionId, row.RuleId, cell.PositionId);
    }

    private async Task MovePositionAsync(int delta)
    {
        var row = await PickRuleAsync("Regel");
        if (row is null)
            return;
        var cell = await PickPositionAsync(row, delta < 0 ? "Position hoch" : "Position runter");
        if (cell is null)
            return;

        // Same swap as MovePositionForRuleAsync, applied to the rule picked just above.
        var positions = row.Cells
            .OrderBy(x => x.Order)
            .Select(x => x.PositionId)
            .ToList();
        int index = positions.IndexOf(cell.PositionId);
        int target = index + delta;
        if (target < 0 || target >= positions.Count)
            return;

        (positions[index], positions[target]) = (positions[target], positions[index]);
        await viewModel.ReorderPositionsAsync(
            viewModel.SelectedVersion!.AaoVersionId, row.RuleId, positions);
    }


    /// <summary>
    /// Returns null for "Keine", for the cancel button and for a dismissed sheet; otherwise returns
    /// the first item whose Name equals the chosen label.
    /// </summary>
    private async Task<AaoCatalogItemDto?> PickCatalogAsync(
        IEnumerable<AaoCatalogItemDto> values,
        string title,
        bool allowNone = false)
    {
        var items = values.ToArray();
        // "Keine" is offered first only when allowNone is true.
        string[] labels = allowNone
            ? new[] { "Keine" }.Concat(items.Select(x => x.Name)).ToArray()
            : items.Select(x => x.Name).ToArray();
        var selected = await AaoDialogHost.Current.DisplayActionSheet(
            title, "Abbrechen", null, labels);

        if (selected == "Keine")
            return null;
        return items.FirstOrDefault(x => x.Name == selected);
    }

    /// <summary>
    /// Returns the picked vehicle's id, or null when the sheet is cancelled, no label matches or
    /// FahrzeugId is not a valid Guid.
    /// </summary>
    private async Task<Guid?> PickVehicleAsync(string title)
    {
        var vehicles = await vehicleApi.GetFahrzeugeAsync();
        var selected = await AaoDialogHost.Current.DisplayActionSheet(
            title,
            "Abbrechen",
            null,
            vehicles
                .Where(x => x.Aktiv != false)
                .Select(x => x.Kennung + " · " + x.Fahrzeugart)
                .ToArray());
        // The choice is mapped back by rebuilding the same "Kennung · Fahrzeugart" label, so the
        // first vehicle with that label wins.
        return Guid.TryParse(
            vehicles.FirstOrDefault(x => x.Kennung + " · " + x.Fahrzeugart == selected)?.FahrzeugId,
            out var id) ? id : null;
    }

    private async Task ManageRequirementsAsync(Guid profileId)
    {
        while (true)
        {
            // The profile is fetched again on each pass so the list reflects the last create,
            // update or delete.
            var source = await viewModel.GetEntityAsync(
                "qualifikationsprofile", profileId);
            List<AaoEntityDto>? requirements = null;
            if (source.Values.TryGetValue("requirements", out var requirementsElement))
            {
                // The "requirements" value is deserialized with the shared JSON options; a missing
                // key leaves the list null.
                requirements = requirementsElement.Deserialize<List<AaoEntityDto>>(JsonDefaults.CreateOptions());
            }

            // A missing or null requirements value becomes an empty list, so the count shows 0.
            requirements ??= new();
            // Requirement labels follow the three actions; picking one of them, or any result
            // other than the exit and the edit or remove actions, falls through to the create path
            // with existing still null.
            var action = await AaoDialogHost.Current.DisplayActionSheet(
                $"Requirements · {requirements.Count}", "Fertig", null,
                new[] { "Hinzufügen", "Bearbeiten", "Entfernen" }
                    .Concat(requirements.Select(x => x.Id?.ToString() ?? "Requirement")).ToArray());
            if (action == "Fertig")
                return;

            AaoEntityDto? existing = null;
            if (action == "Bearbeiten" || action == "Entfernen")
            {
                var selected = await AaoDialogHost.Current.DisplayActionSheet(
                    action, "Abbrechen", null, requirements
                        .Select(x => x.Id?.ToString() ?? "Requirement").ToArray());
                // Matching is by Id text, so entries shown as "Requirement" because they lack an
                // Id never match.
                existing = requirements.FirstOrDefault(
                    x => (x.Id?.ToString() ?? "") == selected);
                // With no match or no Id, the loop restarts without changes.
                if (existing?.Id is not Guid requirementId)
                    continue;
                if (action == "Entfernen")
                {
                    var confirm = await AaoDialogHost.Current.DisplayAlert(
                        "Requirement entfernen", selected!, "Entfernen", "Abbrechen");
                    if (confirm)
                        await viewModel.DeleteRequirementAsync(profileId, requirementId);
                    continue;
                }
            }

            var type = await AaoDialogHost.Current.DisplayActionSheet(
                "Typ", "Abbrechen", null, "Qualification", "Function");
            if (type == "Abbrechen")
                continue;
            // The catalog comes from the qualification list only for "Qualification"; every other
            // result loads the function list.
            var catalog = type == "Qualification"
                ? await viewModel.GetQuavivelQualificationsAsync()
                : await viewModel.GetQuavivelFunctionsAsync();
            var selectedLabel = await AaoDialogHost.Current.DisplayActionSheet(
                "Kanonische QUAVIVEL-Auswahl", "Abbrechen", null,
                catalog.Select(x => x.Code + " · " + x.DisplayName).ToArray());
            var chosen = catalog.FirstOrDefault(
                x => x.Code + " · " + x.DisplayName == selectedLabel);
            // Cancelling the catalog pick restarts the loop.
            if (chosen is null)
                continue;

            var quantityText = await AaoDialogHost.Current.DisplayPromptAsync(
                "Requirement", "Anzahl", "OK", "Cancel",
                keyboard: Keyboard.Numeric, initialValue: "1");
            var sortText = await AaoDialogHost.Current.DisplayPromptAsync(
                "Requirement", "Sortierung", "OK", "Cancel",
                keyboard: Keyboard.Numeric, initialValue: "0");
            bool mandatory = await AaoDialogHost.Current.DisplayAlert(
                "Requirement", "Pflichtanforderung?", "Ja", "Nein");
            var dto = new
            {
                type,
                qualification_id = type == "Qualification" ? chosen.Id : (Guid?)null,
                function_id = type == "Function" ? chosen.Id : (Guid?)null,
                quantity = int.TryParse(quantityText, out var q) ? q : 1,
                mandatory,
                sort_order = int.TryParse(sortText, out var s) ? s : 0
            };
            // An Id from the edit path updates that requirement; otherwise a new one is created.
            if (existing?.Id is Guid existingRequirementId)
                await viewModel.UpdateRequirementAsync(profileId, existingRequirementId, dto);
            else
                await viewModel.CreateRequirementAsync(profileId, dto);
        }
    }
}
