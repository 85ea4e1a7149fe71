/*
 * Builds the tender parts of a procurement resource's detail view from its JSON field map: a list
 * of tender rounds with open buttons, a prerequisite checklist, and a button to start a round. The
 * static helpers read Fields by key and turn a missing key into a fallback text, null or an empty
 * list, so each builder copes with absent data. Each builder appends its controls to Body, so the
 * order in which they are called sets the order on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using FireDB.PIM.Controls;
using FireDB.Shared.DTOs.Procurement;

namespace FireDB.PIM.Views;

/// <summary>
/// Procurement views intentionally use Inventory's reusable semantic controls for consistent typography,
/// badges, section headers, empty/loading/error states, tables and field displays.
/// </summary>
public sealed partial class ProcurementResourceDetailView : ProcurementViewBase
{
    /// <summary>
    /// A missing key shows the dash fallback. A present value is formatted by ProcurementUi.Value.
    /// </summary>
    private static string Value(ProcurementResourceDto resource, string key, string fallback = "–")
        => resource.Fields.TryGetValue(key, out var value) ? ProcurementUi.Value(value) : fallback;

    private static JsonElement? Field(ProcurementResourceDto resource, string key)
        => resource.Fields.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Only a JSON true counts. The string "true", numbers and missing keys all give false.
    /// </summary>
    private static bool IsTrue(ProcurementResourceDto resource, string key)
        => Field(resource, key) is { ValueKind: JsonValueKind.True };

    /// <summary>
    /// A missing or non-array value gives the default enumerator, which the builders treat as
    /// having no items.
    /// </summary>
    private static IEnumerable<JsonElement> ListItems(ProcurementResourceDto resource, string key)
        => Field(resource, key) is { ValueKind: JsonValueKind.Array } value
            ? value.EnumerateArray()
            : default(JsonElement.ArrayEnumerator);

    private void BuildTenderRounds(ProcurementResourceDto resource)
    {
        var rounds = ListItems(resource, "tender_rounds").ToArray();
        var section = new InventorySection(
            "Ausschreibungsrunden",
            "Ein Vergabeverfahren kann mehrere nachvollziehbare Ausschreibungsrunden enthalten.");

        if (rounds.Length == 0)
        {
            section.Fields.Add(new InventoryEmptyState(
                "Noch keine Ausschreibung",
                "Sobald alle Mindestvoraussetzungen erfüllt sind, kann die erste Ausschreibung angelegt werden."));
        }
        else
        {
            // The index starts at zero, so the first round is labelled Runde 1.
            foreach (var (value, index) in rounds.Select((value, index) => (value, index)))
            {
                section.Fields.Add(new InventoryFieldDisplay(
                    $"Runde {index + 1}: {Value(value, "number")}",
                    $"{Value(value, "title")} · {ProcurementUi.DisplayValue(Value(value, "status"))} · Frist: {Value(value, "deadline")}"));
            }
        }

        Body.Add(section);

        // Open buttons go after the section, one for each round whose solicitationId parses as a
        // Guid. Rounds without one are listed but get no button.
        foreach (var value in rounds)
        {
            if (value.TryGetProperty("solicitationId", out var idValue)
                && Guid.TryParse(idValue.GetString(), out var tenderId))
            {
                var open = InventoryVisual.Action(Value(value, "number") + " öffnen", true);
                open.Clicked += (_, _) => Navigation.OpenProcurementDetail("tenders", tenderId);
                Body.Add(open);
            }
        }
    }
    private void BuildPrerequisiteChecklist(ProcurementResourceDto resource)
    {
        var section = new InventorySection(
            "Mindestvoraussetzungen für eine Ausschreibung",
            "Die Checkliste prüft die technische Vollständigkeit. Die konkrete rechtliche Zulässigkeit ergibt sich aus dem veröffentlichten Regelwerk und dem jeweiligen Verfahren.");
        var checks = ListItems(resource, "procedure_prerequisites").ToArray();
        foreach (var check in checks)
        {
            // This is the same strict true test as IsTrue, applied to each checklist item instead
            // of the resource.
            var complete = check.TryGetProperty("complete", out var completeValue) && completeValue.ValueKind == JsonValueKind.True;
            section.Fields.Add(new InventoryFieldDisplay(complete ? "✓ Erledigt" : "✗ Fehlt", Value(check, "label")));
        }
        // The shortcut to the case appears only if the item with key specification is incomplete
        // and case_id parses as a Guid. A missing case_id becomes an empty string, which fails to
        // parse.
        if (checks.Any(check => Value(check, "key", "") == "specification"
                && !(check.TryGetProperty("complete", out var doneValue) && doneValue.ValueKind == JsonValueKind.True))
            && Guid.TryParse(Value(resource, "case_id", string.Empty), out var caseId))
        {
            var specification = InventoryVisual.Action("Spezifikationsentscheidung in der Beschaffungsakte bearbeiten", true);
            specification.Clicked += (_, _) => Navigation.OpenProcurementDetail("cases", caseId);
            section.Fields.Add(specification);
        }
        Body.Add(section);
    }
    private void BuildTenderPreparation(ProcurementResourceDto resource)
    {
        var roundCount = ListItems(resource, "tender_rounds").Count();
        // The label depends on whether any rounds exist. Whether the button is enabled comes only
        // from the can_start_tender_round field.
        var prepare = InventoryVisual.Action(roundCount == 0 ? "Ausschreibung starten" : "Neue Ausschreibungsrunde starten", true);
        prepare.IsEnabled = IsTrue(resource, "can_start_tender_round");
        // The button itself is passed to PrepareFormalSolicitation.
        prepare.Clicked += async (_, _) => await PrepareFormalSolicitation(prepare);
        Body.Add(prepare);
    }
}
