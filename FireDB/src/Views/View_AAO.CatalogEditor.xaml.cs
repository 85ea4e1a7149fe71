/*
 * Lets the user create or edit one entry of an AAO catalog resource through a chain of dialogs,
 * then saves it through the view model. Time profiles ("zeitraeume") go through a dedicated modal
 * editor page. Every other resource walks its editor definition's field list in order, collecting
 * string answers into a dictionary that the definition turns into a payload. After any save the
 * view model reloads and a confirmation alert appears. Choosing "Abbrechen" on a selection sheet
 * ends the method without saving.
 */
using FireDB.Helpers;
using FireDB.KIAvatar;
using FireDB.Views.Popups;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using CommunityToolkit.Maui.Converters;
using FireDB.PIM;
using FireDB.Shared.DTOs.Aao;
using FireDB.ViewModels.Aao;

namespace FireDB.Views;

public partial class View_AAO : ContentView
{
    /// <summary>
    /// A null source means create. Otherwise the entry is updated when the source carries an Id.
    /// </summary>
    async Task EditCatalogAsync(string resource, AaoEntityDto? source = null)
    {
        if (resource is "zeitraeume")
        {
            var page = new AaoTimeProfileEditorPage(source);
            await AaoDialogHost.Current.Navigation.PushModalAsync(page);
            // Completion yields null when the page closes without a result, so nothing is saved.
            var result = await page.Completion;
            if (result is null) return;
            // is_all_day and sort_order are fixed here. The times are formatted as hours, minutes
            // and seconds, so 7:30 becomes "07:30:00".
            var values = new {
                name = result.Name, is_all_day = false,
                start_time = result.Start.ToString(@"hh\:mm\:ss"),
                end_time = result.End.ToString(@"hh\:mm\:ss"),
                weekday_mask = result.WeekdayMask,
                holiday_mode = result.HolidayMode,
                sort_order = 0
            };
            if (source?.Id is { } zeitraumId) await viewModel.UpdateEntityAsync(resource, zeitraumId, values);
            else await viewModel.CreateEntityAsync(resource, values);
            // Reloads so the view shows the saved entry.
            await viewModel.LoadAsync();
            await AaoDialogHost.Current.DisplayAlert("Zeitraum", source is null ? "Eintrag angelegt." : "Eintrag gespeichert.", "OK");
            return;
        }
        var editor = AaoEditorDefinitions.All[resource];
        var raw = new Dictionary<string, string?>();
        // Fallbacks used only when the source has no value for a field key.
        var defaults = new Dictionary<string, string?>
        {
            ["weekday_mask"] = "127", ["holiday_mode"] = "Any", ["display_mode"] = "LeaderSubleaderCrew",
            ["is_all_day"] = "true", ["scope_type"] = "Default", ["sort_order"] = "0", ["priority"] = "0"
        };
        foreach (var field in editor.Fields)
        {
            // Only a scope_type answered by an earlier field counts, so this filter depends on
            // field order. For example, "Organization" skips aao_einsatzort_id and
            // external_area_reference.
            if (resource is "geltungsbereiche" && raw.TryGetValue("scope_type", out var scopeType))
            {
                if (field.Key == "ortswehr_id" && scopeType != "Organization" ||
                    field.Key == "aao_einsatzort_id" && scopeType != "SpecificLocation" ||
                    field.Key == "external_area_reference" && scopeType is not ("Area" or "Infrastructure"))
                    continue;
            }
            string? current = null;
            // JSON strings are unwrapped. Numbers, booleans and other kinds keep their raw JSON
            // text.
            if (source?.Values.TryGetValue(field.Key, out var value) == true)
                current = value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
            current ??= defaults.GetValueOrDefault(field.Key);
            if (field.Key is "building_plan_id")
            {
                var plans = await viewModel.GetBuildingPlansAsync();
                // Each option reads "Title · ObjectName". The current value is not preselected in
                // this sheet.
                var selection = await AaoDialogHost.Current.DisplayActionSheet("Building Plan (optional)", "Abbrechen", null, ["Keiner", .. plans.Select(static x => $"{x.Title} · {x.ObjectName}")]);
                if (selection == "Abbrechen") return;
                // The choice is mapped back by title prefix, so the first plan whose title starts
                // the chosen label wins.
                raw[field.Key] = selection == "Keiner" ? null : plans.First(x => selection.StartsWith(x.Title)).Id.ToString();
            }
            else if (field.Key is "ortswehr_id")
            {
                var organizations = await viewModel.GetOrganizationsAsync();
                var selection = await AaoDialogHost.Current.DisplayActionSheet("Ortswehr", "Abbrechen", null, ["Keine", .. organizations.Select(static x => x.Name)]);
                if (selection == "Abbrechen") return;
                raw[field.Key] = selection == "Keine" ? null : organizations.First(x => x.Name == selection).Id;
            }
            else if (field.Key is "aao_einsatzort_id")
            {
                var selected = await PickCatalogAsync(viewModel.Locations, "Einsatzort", true);
                // A null pick stores null for the field.
                raw[field.Key] = selected?.Id.ToString();
            }
            else if (field.Key is "parent_schadenart_id")
            {
                var selected = await PickCatalogAsync(viewModel.DamageTypes, "Übergeordnete Schadenart", true);
                raw[field.Key] = selected?.Id.ToString();
            }
            else if (field.Kind is AaoFieldKind.Boolean)
            {
                var selection = await AaoDialogHost.Current.DisplayActionSheet(field.Label, "Abbrechen", null, ["Ja", "Nein"]);
                if (selection == "Abbrechen") return;
                // Stored as bool text, "True" or "False".
                raw[field.Key] = (selection == "Ja").ToString();
            }
            else if (field.Kind is AaoFieldKind.Choice)
            {
                // Null options give a sheet with only the cancel button.
                var selection = await AaoDialogHost.Current.DisplayActionSheet(field.Label, "Abbrechen", null, field.Options?.ToArray() ?? []);
                if (selection == "Abbrechen") return;
                raw[field.Key] = selection;
            }
            else
            {
                // The prompt is prefilled with the current or default value. Cancelling the prompt
                // stores null and the loop continues.
                raw[field.Key] = await AaoDialogHost.Current.DisplayPromptAsync(editor.Title, field.Label, "OK", "Cancel",
                    keyboard: field.Kind == AaoFieldKind.Number ? Keyboard.Numeric : Keyboard.Default, initialValue: current);
            }
        }
        // The payload is built before the strength preview, so cancelling the preview discards it.
        var payload = editor.CreatePayload(raw, source);
        if (resource is "staerken")
        {
            // Counts that fail to parse show as 0. For example, 1, 2 and 6 display "1/2/6 · Gesamt
            // 9".
            var leader = int.TryParse(raw.GetValueOrDefault("leader_count"), out var parsedLeader) ? parsedLeader : 0;
            var subleader = int.TryParse(raw.GetValueOrDefault("subleader_count"), out var parsedSubleader) ? parsedSubleader : 0;
            var crew = int.TryParse(raw.GetValueOrDefault("crew_count"), out var parsedCrew) ? parsedCrew : 0;
            if (!await AaoDialogHost.Current.DisplayAlert(
                    "Stärkevorschau",
                    $"{leader}/{subleader}/{crew} · Gesamt {leader + subleader + crew}",
                    "Speichern",
                    "Abbrechen"))
                return;
        }
        // Update when the source has an Id, create otherwise. The saved entity is kept for the
        // follow-up step.
        var entity = source?.Id is { } id ? await viewModel.UpdateEntityAsync(resource, id, payload)
            : await viewModel.CreateEntityAsync(resource, payload);
        // Requirements are managed only after saving, because they need the profile's Id.
        if (resource is "qualifikationsprofile" && entity.Id is { } profileId)
            await ManageRequirementsAsync(profileId);
        await viewModel.LoadAsync();
        await AaoDialogHost.Current.DisplayAlert(editor.Title, source is null ? "Eintrag angelegt." : "Eintrag gespeichert.", "OK");
    }
}
