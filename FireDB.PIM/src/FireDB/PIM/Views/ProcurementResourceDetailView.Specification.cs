/*
 * Builds the procurement detail view's sections for specifications and requirements, reading each
 * part of the shown resource from its JSON Fields map and adding sections to Body. The
 * specification workspace lists all versions, then renders the content and the actions of the
 * first listed version. Which actions appear depends on that version's status: a draft can be
 * edited and published, and a published version only offers a new version. Every mutation handler
 * sends the versionId and rowVersion captured at render time and then awaits ReloadAsync. The
 * requirement renderers show positions, linked cases and rule outcomes, with an empty state where
 * data is absent.
 */
using FireDB.Client.Procurement.Repositories;
using FireDB.PIM.Controls;
using FireDB.PIM.Navigation;
using FireDB.Shared.DTOs.Procurement;
using Microsoft.Maui.Controls;
using System.Text.Json;

namespace FireDB.PIM.Views;

public sealed partial class ProcurementResourceDetailView : ProcurementViewBase
{
    /// <summary>
    /// Only the first element of the versions array becomes the version whose content and actions
    /// are shown, whatever order the server sends. With no versions, the method returns after the
    /// version list, and neither the content section nor the actions section is added.
    /// </summary>
    private void RenderSpecificationWorkspace(ProcurementResourceDto x)
    {
        // GetString returns null for a JSON null, and TryParse then fails, so the case section is
        // skipped. A number or object here makes GetString throw.
        if (x.Fields.TryGetValue("case_id", out var caseElement) && Guid.TryParse(caseElement.GetString(), out var caseId))
        {
            var relation = new InventorySection("Beschaffungsvorgang", "Diese Spezifikation gehört zu einem konkreten Vorgang.");
            var open = InventoryVisual.Action(FieldValue(x, "case_number", "–") + " · " + FieldValue(x, "case_title", "–"), true, false);
            // The lambda captures the parsed caseId, so the button always opens the case that was
            // current when the view was rendered.
            open.Clicked += (_, _) => Navigation.OpenProcurementDetail("cases", caseId);
            relation.Fields.Add(open);
            relation.Fields.Add(new InventoryFieldDisplay("Verfasst von", FieldValue(x, "creator_display_name", "–")));
            Body.Add(relation);
        }

        var versions = new InventorySection("Spezifikationsversionen", "Veröffentlichte Versionen sind unveränderlich. Änderungen erfolgen in einer neuen Entwurfsversion.");
        JsonElement? current = null;
        if (x.Fields.TryGetValue("versions", out var versionElement) && versionElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var version in versionElement.EnumerateArray())
            {
                // ??= assigns only on the first iteration, so current stays the first array
                // element while the loop keeps adding a card for every version.
                current ??= version;
                // GetInt32 throws if versionNumber is present but not an integer. A missing
                // property shows as version 0.
                var number = version.TryGetProperty("versionNumber", out var n) ? n.GetInt32() : 0;
                var status = version.TryGetProperty("status", out var st) ? st.GetString() : "";
                var title = version.TryGetProperty("title", out var version2Title) ? version2Title.GetString() : "Spezifikation";
                // Counts are taken only when the property is a JSON array, so null or other kinds
                // count as zero. For example, 3 items and 2 criteria render "… · 3 Positionen · 2
                // Abnahmekriterien".
                var itemCount = version.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array ? items.GetArrayLength() : 0;
                var criterionCount = version.TryGetProperty("acceptanceCriteria", out var criteria) && criteria.ValueKind == JsonValueKind.Array ? criteria.GetArrayLength() : 0;
                versions.Fields.Add(Card(new VerticalStackLayout { Spacing = 3, Children = { Text($"Version {number} · {title}", true), Text($"Status: {ProcurementUi.DisplayValue(status)} · {itemCount} Positionen · {criterionCount} Abnahmekriterien", false) } }));
            }
        }
        // The empty state is added before Body.Add, so the version section is shown even when the
        // method returns on the next check.
        if (current is null) versions.Fields.Add(new InventoryEmptyState("Keine Version", "Für diese Spezifikation wurde keine Version projiziert."));
        Body.Add(versions);
        if (current is null) return;

        var currentVersion = current.Value;
        // A missing or unparsable id falls back to Guid.Empty, and the handlers below still pass
        // that value to the operations.
        var versionId = currentVersion.TryGetProperty("specificationVersionId", out var vid) && Guid.TryParse(vid.GetString(), out var vidGuid) ? vidGuid : Guid.Empty;
        // Unlike versionNumber, rowVersion uses TryGetInt32, so a non-integer value yields 0
        // instead of throwing.
        var rowVersion = currentVersion.TryGetProperty("rowVersion", out var rv) && rv.TryGetInt32(out var rvNumber) ? rvNumber : 0;
        var status2 = currentVersion.TryGetProperty("status", out var statusElement) ? statusElement.GetString() : "";
        // The comparison is ordinal and case-sensitive: only exactly "Published" gets the
        // immutable description, and every other status reads as draft.
        var content = new InventorySection("Inhalt der aktuellen Version", status2 == "Published" ? "Veröffentlichter, unveränderlicher Stand." : "Aktueller Entwurfsstand.");
        content.Fields.Add(new InventoryFieldDisplay("Bezeichnung", currentVersion.TryGetProperty("title", out var t) ? ProcurementUi.Value(t) : x.Title));
        content.Fields.Add(new InventoryFieldDisplay("Zweck", currentVersion.TryGetProperty("purpose", out var p) ? ProcurementUi.Value(p) : "–"));
        if (currentVersion.TryGetProperty("items", out var currentItems) && currentItems.ValueKind == JsonValueKind.Array)
            foreach (var item in currentItems.EnumerateArray())
            {
                var name = item.TryGetProperty("name", out var n) ? ProcurementUi.Value(n) : "Position";
                var value = item.TryGetProperty("requirementValue", out var v) ? ProcurementUi.Value(v) : "–";
                // The unit is appended with a separator only when present and not JSON null. For
                // example, value "230" with unit "V" displays "230 · V".
                var unit = item.TryGetProperty("unit", out var u) && u.ValueKind != JsonValueKind.Null ? " · " + ProcurementUi.Value(u) : "";
                content.Fields.Add(new InventoryFieldDisplay(name, value + unit));
            }
        if (currentVersion.TryGetProperty("acceptanceCriteria", out var currentCriteria) && currentCriteria.ValueKind == JsonValueKind.Array)
            foreach (var criterion in currentCriteria.EnumerateArray())
            {
                var description = criterion.TryGetProperty("description", out var d) ? ProcurementUi.Value(d) : "–";
                content.Fields.Add(new InventoryFieldDisplay("Abnahmekriterium", description));
            }
        // Bezeichnung and Zweck are always added first, so a count of exactly 2 means the loops
        // added no item and no criterion.
        if (content.Fields.Count == 2) content.Fields.Add(new InventoryEmptyState("Noch keine Positionen", "Diese Spezifikationsversion enthält noch keine Positionen oder Abnahmekriterien."));
        Body.Add(content);

        // Any status other than exactly "Draft" gets the published title. A status that is neither
        // Draft nor Published therefore gets that title with no buttons beneath it.
        var actions = new InventorySection(status2 == "Draft" ? "Entwurf bearbeiten" : "Veröffentlichte Spezifikation", status2 == "Draft" ? "Explizit speichern und anschließend veröffentlichen." : "Diese Version ist read-only. Für Änderungen erstellen Sie eine neue Version.");

        if (status2 == "Draft")
        {
            var saveDraft = InventoryVisual.Action("Grunddaten speichern", true, false);
            // The handler reads title and purpose from the captured current element, not from the
            // displayed text, so the prompts start with the raw server values.
            saveDraft.Clicked += async (_, _) =>
            {
                // A missing "title" or "purpose" leaves the prompt empty, like the TryGetProperty
                // reads used for display; GetString throws if the value is not a string or null.
                var title = await Owner().DisplayPromptAsync("Spezifikation bearbeiten", "Bezeichnung:", "Weiter", "Abbrechen", initialValue: current.Value.TryGetProperty("title", out var titleElement) ? titleElement.GetString() : null);
                // A cancelled prompt returns null and a blank entry is whitespace; both stop the
                // flow before the second prompt, so nothing is sent.
                if (string.IsNullOrWhiteSpace(title)) return;
                var purpose = await Owner().DisplayPromptAsync("Spezifikation bearbeiten", "Zweck:", "Speichern", "Abbrechen", initialValue: current.Value.TryGetProperty("purpose", out var purposeElement) ? purposeElement.GetString() : null);
                if (string.IsNullOrWhiteSpace(purpose)) return;
                // Without a parsable case_id the update is sent with Guid.Empty. Three fields are
                // passed as null, and the metadata dictionary carries a fixed editor label. Both
                // texts are trimmed.
                await operations.UpdateSpecificationAsync(versionId, new SpecificationUpdateDto(x.Fields.TryGetValue("case_id", out var caseIdElement) && Guid.TryParse(caseIdElement.GetString(), out var parsedCaseId) ? parsedCaseId : Guid.Empty, rowVersion, title.Trim(), purpose.Trim(), null, null, null, new Dictionary<string, object?> { ["editor"] = "PIM Process Workspace" }), Guid.NewGuid());
                // Every handler shares the rowVersion captured when this section was built.
                // Reloading re-renders with a fresh value, so a following action does not resend
                // the old one.
                await ReloadAsync();
            };
            actions.Fields.Add(saveDraft);

            var addPosition = InventoryVisual.Action("Position hinzufügen", false, false);
            addPosition.Clicked += async (_, _) =>
            {
                var name = await Owner().DisplayPromptAsync("Spezifikationsposition", "Bezeichnung:", "OK", "Cancel", initialValue: "");
                if (string.IsNullOrWhiteSpace(name)) return;
                var value = await Owner().DisplayPromptAsync("Spezifikationsposition", "Anforderung / Sollwert:", "OK", "Cancel", initialValue: "");
                if (string.IsNullOrWhiteSpace(value)) return;
                // A new item gets sortOrder 1 and a key of "item-" plus 32 hex digits from the "N"
                // format. The name doubles as the description, the unit is null and mandatory is
                // true.
                await operations.AddSpecificationItemAsync(versionId, new SpecificationItemMutationDto(rowVersion, 1, $"item-{Guid.NewGuid():N}", name.Trim(), name.Trim(), value.Trim(), null, true), Guid.NewGuid());
                await ReloadAsync();
            };
            actions.Fields.Add(addPosition);

            var addCriterion = InventoryVisual.Action("Abnahmekriterium hinzufügen", false, false);
            addCriterion.Clicked += async (_, _) =>
            {
                var description = await Owner().DisplayPromptAsync("Abnahmekriterium", "Prüfbares Kriterium:", "OK", "Cancel", initialValue: "");
                if (string.IsNullOrWhiteSpace(description)) return;
                await operations.AddSpecificationCriterionAsync(versionId, new SpecificationCriterionMutationDto(rowVersion, 1, description.Trim(), true), Guid.NewGuid());
                await ReloadAsync();
            };
            actions.Fields.Add(addCriterion);

            // Edit/remove item fields
            if (current.Value.TryGetProperty("items", out var itemsElement) && itemsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in itemsElement.EnumerateArray())
                {
                    // All values are read once per item into locals that the button lambdas
                    // capture. Each row's buttons therefore act on their own item even though the
                    // loop continues.
                    var itemId = item.TryGetProperty("specificationItemId", out var itemIdElement) && Guid.TryParse(itemIdElement.GetString(), out var itemIdGuid) ? itemIdGuid : Guid.Empty;
                    // A present sortOrder that is not an integer makes GetInt32 throw during
                    // rendering. A missing one defaults to 1.
                    var sortOrder = item.TryGetProperty("sortOrder", out var sortOrderElement) ? sortOrderElement.GetInt32() : 1;
                    var itemKey = item.TryGetProperty("itemKey", out var itemKeyElement) ? itemKeyElement.GetString() ?? "item" : "item";
                    var name = item.TryGetProperty("name", out var nameElement) ? nameElement.GetString() ?? "Position" : "Position";
                    var description = item.TryGetProperty("description", out var descElement) ? descElement.GetString() ?? name : name;
                    var requirementValue = item.TryGetProperty("requirementValue", out var reqValueElement) ? reqValueElement.GetString() ?? "" : "";
                    var unit = item.TryGetProperty("unit", out var unitElement) && unitElement.ValueKind != JsonValueKind.Null ? unitElement.GetString() : null;
                    // A missing isMandatory counts as mandatory. A present value that is not a
                    // JSON boolean makes GetBoolean throw.
                    var mandatory = !item.TryGetProperty("isMandatory", out var mandatoryElement) || mandatoryElement.GetBoolean();

                    var editRemoveRow = new HorizontalStackLayout { Spacing = 8 };
                    editRemoveRow.Add(Text($"{sortOrder}. {name}: {requirementValue}", true));

                    var editBtn = InventoryVisual.Action("Bearbeiten", false, false);
                    editBtn.Clicked += async (_, _) =>
                    {
                        var newValue = await Owner().DisplayPromptAsync("Spezifikationsposition bearbeiten", "Anforderung / Sollwert:", "Speichern", "Abbrechen", initialValue: requirementValue);
                        // The Guid.Empty check runs after the prompt, so an item without a usable
                        // id still shows the dialog but is never sent.
                        if (string.IsNullOrWhiteSpace(newValue) || itemId == Guid.Empty) return;
                        // Only the requirement value changes. Key, name, description, unit, order
                        // and mandatory flag are resent as read, so the update does not clear
                        // them.
                        await operations.UpdateSpecificationItemAsync(versionId, itemId, new SpecificationItemMutationDto(rowVersion, sortOrder, itemKey, name, description, newValue.Trim(), unit, mandatory), Guid.NewGuid());
                        await ReloadAsync();
                    };
                    editRemoveRow.Add(editBtn);

                    var removeBtn = InventoryVisual.Action("Entfernen", false, false);
                    removeBtn.Clicked += async (_, _) =>
                    {
                        // The || short-circuits, so an item without an id returns before the
                        // confirmation dialog appears. Declining the dialog also returns without a
                        // call.
                        if (itemId == Guid.Empty || !await Owner().DisplayAlert("Position entfernen", $"'{name}' wirklich entfernen?", "Entfernen", "Abbrechen")) return;
                        await operations.RemoveSpecificationItemAsync(versionId, itemId, new VersionMutationDto(rowVersion), Guid.NewGuid());
                        await ReloadAsync();
                    };
                    editRemoveRow.Add(removeBtn);

                    actions.Fields.Add(Card(editRemoveRow));
                }
            }

            // Edit/remove criteria fields
            if (current.Value.TryGetProperty("acceptanceCriteria", out var criteriaElement) && criteriaElement.ValueKind == JsonValueKind.Array)
            {
                // Mirrors the item loop above: each criterion's id, order, text and mandatory flag
                // are captured per iteration for its own edit and remove buttons.
                foreach (var criteria in criteriaElement.EnumerateArray())
                {
                    var criterionId = criteria.TryGetProperty("acceptanceCriterionId", out var cIdElement) && Guid.TryParse(cIdElement.GetString(), out var cIdGuid) ? cIdGuid : Guid.Empty;
                    var sortOrder = criteria.TryGetProperty("sortOrder", out var sortOrderElement) ? sortOrderElement.GetInt32() : 1;
                    // A missing or null description becomes an empty string, which is then the
                    // prompt's initial value when editing.
                    var description = criteria.TryGetProperty("description", out var dElement) ? dElement.GetString() ?? "" : "";
                    var mandatory = !criteria.TryGetProperty("isMandatory", out var mandElement) || mandElement.GetBoolean();

                    var editRemoveRow = new HorizontalStackLayout { Spacing = 8 };
                    editRemoveRow.Add(Text($"Abnahme: {description}", true));

                    var editBtn = InventoryVisual.Action("Bearbeiten", false, false);
                    editBtn.Clicked += async (_, _) =>
                    {
                        var newDescription = await Owner().DisplayPromptAsync("Abnahmekriterium bearbeiten", "Prüfbares Kriterium:", "Speichern", "Abbrechen", initialValue: description);
                        // As with items, a blank answer or a criterion without a parsable id ends
                        // the handler after the prompt, without calling the operation.
                        if (string.IsNullOrWhiteSpace(newDescription) || criterionId == Guid.Empty) return;
                        await operations.UpdateSpecificationCriterionAsync(versionId, criterionId, new SpecificationCriterionMutationDto(rowVersion, sortOrder, newDescription.Trim(), mandatory), Guid.NewGuid());
                        await ReloadAsync();
                    };
                    editRemoveRow.Add(editBtn);

                    var removeBtn = InventoryVisual.Action("Entfernen", false, false);
                    removeBtn.Clicked += async (_, _) =>
                    {
                        if (criterionId == Guid.Empty || !await Owner().DisplayAlert("Abnahmekriterium entfernen", "Kriterium wirklich entfernen?", "Entfernen", "Abbrechen")) return;
                        await operations.RemoveSpecificationCriterionAsync(versionId, criterionId, new VersionMutationDto(rowVersion), Guid.NewGuid());
                        await ReloadAsync();
                    };
                    editRemoveRow.Add(removeBtn);

                    actions.Fields.Add(Card(editRemoveRow));
                }
            }

            var publish = InventoryVisual.Action("Spezifikation veröffentlichen", true, false);
            publish.Clicked += async (_, _) =>
            {
                // Publishing goes ahead only after the user confirms the dialog, because a
                // published version can no longer be changed through this view.
                if (!await Owner().DisplayAlert("Spezifikation veröffentlichen", "Die veröffentlichte Version wird unveränderlich. Fortfahren?", "Veröffentlichen", "Abbrechen")) return;
                await operations.PublishSpecificationAsync(versionId, new VersionMutationDto(rowVersion), Guid.NewGuid());
                await ReloadAsync();
            };
            actions.Fields.Add(publish);
        }
        else if (status2 == "Published")
        {
            var newDraft = InventoryVisual.Action("Neue Version erstellen", true, false);
            newDraft.Clicked += async (_, _) =>
            {
                // The new version is requested from the current versionId alone, with no
                // rowVersion. The reload then makes the list's first element the version that is
                // rendered.
                await operations.CreateSpecificationVersionAsync(versionId, Guid.NewGuid());
                await ReloadAsync();
            };
            actions.Fields.Add(newDraft);
        }

        Body.Add(actions);
    }

    /// <summary>
    /// Each line becomes a card with title, description and a quantity line. Missing properties
    /// fall back to "Position", empty text and 0.
    /// </summary>
    private void RenderRequirementPositions(ProcurementResourceDto x)
    {
        var section = new InventorySection("Bedarfspositionen", "Alle benötigten Mengen mit optionalem Bezug zum Artikelstamm.");
        if (x.Fields.TryGetValue("lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
            foreach (var position in lines.EnumerateArray())
            {
                var title = position.TryGetProperty("title", out var t) ? ProcurementUi.Value(t) : "Position";
                var description = position.TryGetProperty("description", out var d) ? ProcurementUi.Value(d) : "";
                var quantity = position.TryGetProperty("quantity", out var q) ? DecimalValue(q) : 0m;
                var unit = position.TryGetProperty("unit", out var u) ? ProcurementUi.Value(u) : "";
                // The estimate is shown only for a JSON number that fits a decimal. For example,
                // quantity 12.5, unit "Stk" and estimate 1499.9 give "12.50 Stk · geschätzt
                // 1,499.90 €" under a culture that uses comma grouping, since N2 follows the
                // current culture.
                var estimate = position.TryGetProperty("estimatedGrossValue", out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetDecimal(out var estimated) ? $" · geschätzt {estimated:N2} €" : "";
                section.Fields.Add(Card(new VerticalStackLayout { Spacing = 3, Children = { Text(title, true), Text(description, false), Text($"{quantity:N2} {unit}{estimate}", false) } }));
            }
        // Only cards are added above, so a count of zero means no lines were rendered, whether the
        // array is empty or the field is missing.
        if (section.Fields.Count == 0) section.Fields.Add(new InventoryEmptyState("Keine Positionen", "Für diesen Bedarf sind keine Positionen vorhanden."));
        Body.Add(section);
    }

    private void RenderRequirementCases(ProcurementResourceDto x)
    {
        var section = new InventorySection("Beschaffungsvorgang", "Übergabe des freigegebenen Bedarfs an den nächsten Prozessschritt.");
        // An empty cases array fails the length check and falls to the else branch, so it shows
        // the status message rather than an empty section.
        if (x.Fields.TryGetValue("cases", out var cases) && cases.ValueKind == JsonValueKind.Array && cases.GetArrayLength() > 0)
            foreach (var linked in cases.EnumerateArray())
            {
                var caseId = linked.TryGetProperty("caseId", out var id) && Guid.TryParse(id.GetString(), out var g) ? g : Guid.Empty;
                var number = linked.TryGetProperty("number", out var n) ? ProcurementUi.Value(n) : "Beschaffungsvorgang";
                var title = linked.TryGetProperty("title", out var subject) ? ProcurementUi.Value(subject) : "";
                var button = InventoryVisual.Action($"{number} · {title}", true, false);
                // Without a parsable caseId the button is still shown but gets no click handler,
                // so tapping it does nothing.
                if (caseId != Guid.Empty) button.Clicked += (_, _) => Navigation.OpenProcurementDetail("cases", caseId);
                section.Fields.Add(button);
            }
        else
        {
            // Status is compared case-insensitively here, so "approved" and "Approved" both count.
            var submitted = string.Equals(x.Status, "Submitted", StringComparison.OrdinalIgnoreCase);
            var approved = string.Equals(x.Status, "Approved", StringComparison.OrdinalIgnoreCase);
            var message = approved
                ? "Der Bedarf ist freigegeben und kann jetzt in einen Beschaffungsvorgang übernommen werden."
                : submitted
                    ? "Der Bedarf wartet auf seine Freigabe. Erst danach kann ein Beschaffungsvorgang gestartet werden."
                    : "Für diesen Bedarf wurde noch kein Beschaffungsvorgang angelegt. Zunächst muss die Bedarfsbearbeitung abgeschlossen werden.";
            section.Fields.Add(new InventoryEmptyState("Noch kein Beschaffungsvorgang", message));
            // Starting a case is offered only for an approved requirement. A submitted or other
            // status shows only the message.
            if (approved)
            {
                var start = InventoryVisual.Action("Beschaffungsvorgang starten", true, false);
                start.Clicked += async (_, _) => await ProcurementOperationalWizard.CreateCaseAsync(Owner(), operations, Navigation, x);
                section.Fields.Add(start);
            }
        }
        Body.Add(section);
    }

    private void RenderRequirementRules(ProcurementResourceDto x)
    {
        var section = new InventorySection("Geltende Vorgaben", "Serverseitig ermittelte Regeln und Freigabeanforderungen für diesen Bedarf.");
        // Only a JSON object whose evaluated property is literally true counts. A string "true" or
        // a missing summary both select the "no decision" text.
        var evaluated = x.Fields.TryGetValue("regulatory_summary", out var summary) && summary.ValueKind == JsonValueKind.Object && summary.TryGetProperty("evaluated", out var ok) && ok.ValueKind == JsonValueKind.True;
        section.Fields.Add(new InventoryFieldDisplay("Regelprüfung", evaluated ? "Eine versionierte Regelentscheidung wurde angewendet." : "Für diesen Bedarf ist keine versionierte Regelentscheidung hinterlegt."));
        if (x.Fields.TryGetValue("approval_responsibility", out var responsibility) && responsibility.ValueKind == JsonValueKind.Object)
        {
            // The first element of the returned tuple is discarded; only the display text and the
            // resolution text are shown.
            var (_, display, resolution) = ApprovalResponsibility(responsibility);
            section.Fields.Add(new InventoryFieldDisplay("Freigabeverantwortung", display));
            section.Fields.Add(new InventoryFieldDisplay("Auflösung", resolution));
        }
        // Unlike RenderRequirementCases, these comparisons are exact and case-sensitive. A
        // lower-case "approved" therefore falls through to the third text.
        section.Fields.Add(new InventoryFieldDisplay("Freigabe", x.Status == "Submitted" ? "Freigabe durch eine berechtigte, vom Antragsteller verschiedene Person ausstehend." : x.Status == "Approved" ? "Bedarf wurde freigegeben." : "Die Freigabeanforderung wird beim Einreichen verbindlich geprüft."));
        Body.Add(section);
    }
}
