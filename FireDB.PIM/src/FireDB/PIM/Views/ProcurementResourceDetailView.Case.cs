/*
 * Builds the case-related parts of the procurement detail view: the order-to-requirement
 * allocation cards, the case overview with its edit buttons, the dialog chains that save control
 * inputs or declare an exception, the upload of another specification document, a shortcut to a
 * single linked specification and the applied rules of the regulatory snapshot. Each render method
 * reads JSON values from the resource's `Fields` or from the case view model's process summary and
 * appends one section to `Body`, so sections appear in the order the callers invoke them. Write
 * actions go through `caseProcess` or `documentWorkspace` and then refresh the view with
 * `ReloadAsync` or `Render`.
 */
using FireDB.Client.Procurement;
using FireDB.Client.Procurement.Errors;
using FireDB.Client.Procurement.Repositories;
using FireDB.Client.Procurement.ViewModels;
using FireDB.PIM.Controls;
using FireDB.Shared.DTOs.Procurement;
using System.Globalization;
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace FireDB.PIM.Views;

public sealed partial class ProcurementResourceDetailView : ProcurementViewBase
{
    /// <summary>
    /// Adds one card per entry of the `requirement_allocations` JSON array, with navigation buttons
    /// to the linked requirement and case.
    /// </summary>
    private void RenderOrderRequirementAllocations(ProcurementResourceDto x)
    {
        var section = new InventorySection("Bedarfszuordnung", "Nachvollziehbare Verbindung zwischen Bestellung, ursprünglichem Bedarf und Beschaffungsakte.");
        // If the field is missing or is not an array, no cards are built and the empty state below
        // is shown instead.
        if (x.Fields.TryGetValue("requirement_allocations", out var allocations) && allocations.ValueKind == JsonValueKind.Array)
        {
            foreach (var allocation in allocations.EnumerateArray())
            {
                // `V` shows "–" for any property the allocation lacks, so a partial entry still
                // renders all four text lines.
                string V(string key) => allocation.TryGetProperty(key, out var p) ? ProcurementUi.Value(p) : "–";
                // `G` yields `Guid.Empty` when the key is missing or does not parse as a GUID, and
                // `Guid.Empty` is what suppresses the matching button below.
                Guid G(string key) => allocation.TryGetProperty(key, out var p) && Guid.TryParse(p.GetString(), out var id) ? id : Guid.Empty;
                var stack = new VerticalStackLayout { Spacing = 3 };
                stack.Children.Add(Text($"{V("requirementNumber")} · {V("requirementTitle")}", true));
                stack.Children.Add(Text($"Bedarfsposition {V("requirementLineNumber")}: {V("requirementLineTitle")}", false));
                stack.Children.Add(Text($"Übernommene Menge: {V("allocatedQuantity")} {V("unit")}", false));
                stack.Children.Add(Text($"Beschaffungsakte: {V("caseNumber")} · {V("caseTitle")}", false));
                var actions = new HorizontalStackLayout { Spacing = 8 };
                // `reqId` and `caseId` are declared inside the loop body, so each button's click
                // handler captures the IDs of its own allocation rather than the last one.
                var reqId = G("requirementId");
                if (reqId != Guid.Empty) { var open = InventoryVisual.Action("Bedarf öffnen", false, false); open.Clicked += (_, _) => Navigation.OpenProcurementDetail("requirements", reqId); actions.Add(open); }
                var caseId = G("caseId");
                if (caseId != Guid.Empty) { var open = InventoryVisual.Action("Beschaffungsakte öffnen", false, false); open.Clicked += (_, _) => Navigation.OpenProcurementDetail("cases", caseId); actions.Add(open); }
                stack.Children.Add(actions);
                section.Fields.Add(Card(stack));
            }
        }
        // The section is empty here when the field is absent, is not an array or is an empty
        // array; all three cases get the same empty state.
        if (section.Fields.Count == 0) section.Fields.Add(new InventoryEmptyState("Keine Bedarfszuordnung", "Für diesen Bestellentwurf wurde keine Zuordnung zu einem Bedarf projiziert."));
        Body.Add(section);
    }
    private void RenderCaseOverview(ProcurementResourceDto x)
    {
        // Local shorthand so the field rows below read `Value("key")` against this resource.
        string Value(string key) => ProcurementResourceDetailView.Value(x, key);
        var section = new InventorySection("Beschaffungsvorgang", "Koordinationswurzel für Bedarfe, Spezifikation, Dokumente und die spätere Wahl des Beschaffungswegs.");
        section.Fields.Add(new InventoryFieldDisplay("Vorgangsnummer", x.Number));
        section.Fields.Add(new InventoryFieldDisplay("Bezeichnung", x.Title));
        section.Fields.Add(new InventoryFieldDisplay("Status", Value("display_status")));
        section.Fields.Add(new InventoryFieldDisplay("Rechtsträger", Value("legal_entity_display_name")));
        section.Fields.Add(new InventoryFieldDisplay("Erstellt von", Value("creator_display_name")));
        section.Fields.Add(new InventoryFieldDisplay("Erstellt", Value("created_at")));
        section.Fields.Add(new InventoryFieldDisplay("Aktualisiert", Value("updated_at")));
        section.Fields.Add(new InventoryFieldDisplay("Verknüpfte Bedarfe", Value("requirement_count")));
        // Formatted with `N2` in the current culture, so 1234.5 shows as "1.234,50 €" under a
        // German locale; the suffix always says gross regardless of the stored basis.
        section.Fields.Add(new InventoryFieldDisplay("Geschätzter Gesamtwert", $"{DecimalValue(x.Fields.GetValueOrDefault("estimated_gross_value")):N2} € · Brutto"));
        section.Fields.Add(new InventoryFieldDisplay("Beschreibung", Value("description")));
        Body.Add(section);
        var edit = InventoryVisual.Action("Vorgang bearbeiten", true, false);
        // `EditCaseEvent` receives the same field lookup that feeds the display rows above.
        edit.Clicked += EditCaseEvent(x, key => Value(key));
        Body.Add(edit);
        var control = InventoryVisual.Action("Auftragsart, Wert und Finanzierung bearbeiten", true, false);
        // Failures are caught inside the handler because an exception escaping an async event
        // handler cannot be awaited by the button.
        control.Clicked += async (_, _) =>
        {
            try { await EditCaseControls(x); }
            catch (Exception error)
            {
                // The alert text is chosen in three steps: a server `ReasonCode` if present, a
                // fixed rejection text if that code is null, and otherwise the raw exception
                // message.
                await Owner().DisplayAlert("Steuerungsdaten konnten nicht gespeichert werden", error is ProcurementClientException known ? known.Error.ReasonCode ?? "Die serverseitige Prüfung hat die Änderung abgelehnt." : error.Message, "OK");
            }
        };
        Body.Add(control);
        var exception = InventoryVisual.Action("Begründete Ausnahme erfassen", false, false);
        exception.Clicked += async (_, _) =>
        {
            try { await DeclareCaseException(x); }
            catch (Exception error)
            {
                await Owner().DisplayAlert("Ausnahme konnte nicht erfasst werden", error is ProcurementClientException known ? known.Error.ReasonCode ?? "Die serverseitige Prüfung hat die Ausnahme abgelehnt." : error.Message, "OK");
            }
        };
        Body.Add(exception);
    }
    /// <summary>
    /// Runs a chain of dialogs: contract type, estimated value, value basis, then optional funding
    /// and budget reference. Any cancel before the funding prompt ends it without saving. A
    /// successful save triggers a reload.
    /// </summary>
    private async Task EditCaseControls(ProcurementResourceDto x)
    {
        // Without a row version nothing is prompted at all, since the update request requires it.
        if (x.RowVersion is not { } rowVersion) return;
        var subjectLabel = await Owner().DisplayActionSheet("Auftragsart", "Abbrechen", null, "Lieferleistung", "Dienstleistung", "Bauleistung", "Sonstige");
        // Maps the displayed German labels to the values sent to the server; cancel or dismissal
        // yields null and stops the chain.
        var subject = subjectLabel switch { "Lieferleistung" => "Supply", "Dienstleistung" => "Service", "Bauleistung" => "Construction", "Sonstige" => "Other", _ => null };
        if (subject is null) return;
        // Pre-fills the prompt in the same culture the parse tries first, e.g. 1234.5 becomes
        // "1234,50" in a German locale, so an unedited value parses back unchanged.
        var current = DecimalValue(x.Fields.GetValueOrDefault("estimated_gross_value")).ToString("0.00", CultureInfo.CurrentCulture);
        var estimate = await Owner().DisplayPromptAsync("Geschätzter Auftragswert", "Gesamtwert für diesen Beschaffungsvorgang:", "Weiter", "Abbrechen", initialValue: current, keyboard: Keyboard.Numeric);
        // A blank entry counts as cancel, not as zero.
        if (string.IsNullOrWhiteSpace(estimate)) return;
        // The current culture is tried first so that "1234,50" in a German locale reads as
        // 1234.50; no group separators are taken, so the local parse fails on "1234.50" typed
        // with a dot and the invariant fallback reads it as 1234.50.
        if (!ProcurementUi.TryParseDecimal(estimate, out var amount))
        {
            await Owner().DisplayAlert("Ungültiger Wert", "Bitte einen gültigen Betrag eingeben.", "OK");
            return;
        }
        var basisLabel = await Owner().DisplayActionSheet("Wertbasis", "Abbrechen", null, "Brutto", "Netto");
        // Only the two exact labels are accepted; cancel leaves `basis` null and ends the flow.
        var basis = basisLabel == "Netto" ? "Net" : basisLabel == "Brutto" ? "Gross" : null;
        if (basis is null) return;
        var funding = await Owner().DisplayPromptAsync("Finanzierungsquelle", "Typ oder Referenz, z. B. kommunaler Haushalt, Förderverein oder Mischfinanzierung (optional):", "Weiter", "Überspringen", initialValue: "");
        // The budget reference is asked for only when a funding source was entered.
        var budget = string.IsNullOrWhiteSpace(funding) ? null : await Owner().DisplayPromptAsync("Budget-/Haushaltsreferenz", "Optionale fachliche Referenz:", "Speichern", "Ohne Referenz", initialValue: "");
        // No funding text gives an empty source list. Otherwise a single EUR source carries the
        // full estimated amount, and the `BudgetReference` kind and the reference value are both
        // set or both null.
        var fundingSources = string.IsNullOrWhiteSpace(funding) ? [] : new[] { new ProcurementFundingSourceInputDto(funding.Trim(), amount, "EUR", string.IsNullOrWhiteSpace(budget) ? null : "BudgetReference", string.IsNullOrWhiteSpace(budget) ? null : budget.Trim(), null, new Dictionary<string, object?>()) };
        // The metadata records the origin and a UTC timestamp in round-trip `O` format. A fresh
        // GUID is generated for every submission.
        await caseProcess.UpdateControlInputsAsync(x.ResourceId, new ProcurementCaseControlInputDto(rowVersion, subject, amount, "EUR", basis, new Dictionary<string, object?> { ["source"] = "PIM Case Workspace", ["recordedAt"] = DateTimeOffset.UtcNow.ToString("O") }, fundingSources), Guid.NewGuid());
        await Owner().DisplayAlert("Steuerungsdaten gespeichert", "Auftragsart, Auftragswert und Finanzierung wurden gespeichert. Die Regelwerksauswertung muss anschließend neu ausgeführt werden.", "OK");
        await ReloadAsync();
    }
    /// <summary>
    /// Collects category, reason and source in sequence; a blank or cancelled answer at any step
    /// aborts before anything is sent.
    /// </summary>
    private async Task DeclareCaseException(ProcurementResourceDto x)
    {
        var category = await Owner().DisplayPromptAsync("Begründete Ausnahme", "Typisierte Ausnahmekategorie gemäß Ihrem Regelwerk:", "Weiter", "Abbrechen", initialValue: "");
        if (string.IsNullOrWhiteSpace(category)) return;
        var reason = await Owner().DisplayPromptAsync("Begründete Ausnahme", "Fachliche Begründung:", "Weiter", "Abbrechen", initialValue: "");
        if (string.IsNullOrWhiteSpace(reason)) return;
        var source = await Owner().DisplayPromptAsync("Begründete Ausnahme", "Quelle oder belastbare Referenz:", "Erfassen", "Abbrechen", initialValue: "");
        if (string.IsNullOrWhiteSpace(source)) return;
        // All three answers are trimmed before sending; the fourth request argument is passed as
        // null.
        await caseProcess.DeclareExceptionAsync(x.ResourceId, new ProcurementExceptionRequestDto(category.Trim(), reason.Trim(), source.Trim(), null), Guid.NewGuid());
        await Owner().DisplayAlert("Ausnahme erfasst", "Die Ausnahme wurde mit Begründung und Quelle protokolliert. Sie wirkt erst nach erneuter Regelwerksauswertung und einer gegebenenfalls geforderten separaten Freigabe.", "OK");
        await ReloadAsync();
    }
    /// <summary>
    /// Lets the user pick a file and stores it as a further specification document on this case,
    /// then refreshes the case document list.
    /// </summary>
    private async Task UploadCaseSpecificationDocument(ProcurementResourceDto resource)
    {
        try
        {
            var picked = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Weitere Spezifikation auswählen" });
            // Also returns silently when the resource has no legal entity, because the upload
            // request needs its value.
            if (picked is null || resource.LegalEntityId is null) return;
            await using var stream = await picked.OpenReadAsync();
            // The limit is 25 × 1024 × 1024 = 26,214,400 bytes and is checked before the file is
            // copied into memory.
            if (stream.Length > 25 * 1024 * 1024) { await Owner().DisplayAlert("Datei zu groß", "Maximal 25 MB sind zulässig.", "OK"); return; }
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            // The picker's content type wins; only when it is null is the type inferred from the
            // lowercased extension, so ".PDF" maps to PDF and an unknown extension falls back to
            // `application/octet-stream`.
            var type = picked.ContentType ?? Path.GetExtension(picked.FileName).ToLowerInvariant() switch
            {
                ".pdf" => "application/pdf", ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document", ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".txt" => "text/plain", _ => "application/octet-stream"
            };
            await documentWorkspace.UploadAsync(new ProcurementDocumentUploadDto(
                Path.GetFileNameWithoutExtension(picked.FileName), "Weitere Spezifikation zum Beschaffungsvorgang", "Leistungsbeschreibung",
                "ProcurementCase", resource.ResourceId, resource.LegalEntityId.Value, picked.FileName, type, memory.ToArray(), null, null, null, "Internal", null), Guid.NewGuid());
            // Only the document list is re-fetched and the view re-rendered, instead of a full
            // reload of the resource.
            resourceDocuments = await documentWorkspace.ForResourceAsync("ProcurementCase", resource.ResourceId);
            Render();
        }
        catch (Exception exception)
        {
            await Owner().DisplayAlert("Spezifikation konnte nicht hinterlegt werden", exception is ProcurementClientException known ? known.Error.ReasonCode ?? "Die serverseitige Prüfung hat den Upload abgelehnt." : exception.Message, "OK");
        }
    }
    /// <summary>
    /// Navigates straight to a specification only when `specification_ids` is an array of exactly
    /// one string that parses as a GUID. Zero or two IDs, a non-string entry or a bad GUID returns
    /// false without navigating.
    /// </summary>
    private bool OpenSingleCaseSpecification(ProcurementResourceDto resource)
    {
        if (!resource.Fields.TryGetValue("specification_ids", out var ids) || ids.ValueKind != JsonValueKind.Array || ids.GetArrayLength() != 1 || ids[0].ValueKind != JsonValueKind.String || !Guid.TryParse(ids[0].GetString(), out var id)) return false;
        Navigation.OpenProcurementDetail("specifications", id);
        return true;
    }
    /// <summary>
    /// Shows the applied rules, their sources and output and conflict counts from the process's
    /// regulatory summary, or an empty state when no snapshot exists.
    /// </summary>
    private void RenderCaseRules(ProcurementResourceDto x)
    {
        var section = new InventorySection("Geltende Vorgaben", "Angewandte, versionierte Regeln des unveränderlichen Decision Snapshots – keine Regelwerksadministration.");
        // If the view model is not a case detail view model, `summary` ends up null and the empty
        // state is shown.
        var process = (vm as ProcurementCaseDetailViewModel)?.Process;
        var summary = process?.RegulatorySummary;
        // `GetValueOrDefault` is used only after the null check below has passed, since `Value` is
        // called only in the else branch.
        string Value(string key) => ProcurementResourceDetailView.Value(summary.GetValueOrDefault(), key);
        // A summary that exists but is not an object, lacks `snapshotId` or has a null
        // `snapshotId` is treated the same as no summary.
        if (summary is null || summary.Value.ValueKind != JsonValueKind.Object || !summary.Value.TryGetProperty("snapshotId", out var snapshot) || snapshot.ValueKind == JsonValueKind.Null)
        {
            section.Fields.Add(new InventoryEmptyState("Noch keine Regelentscheidung", "Für diesen Vorgang wurde noch kein Regulatory Decision Snapshot erzeugt. Es werden keine Regeln oder Quellen behauptet."));
        }
        else
        {
            section.Fields.Add(new InventoryFieldDisplay("Regelwerk", Value("profileName")));
            section.Fields.Add(new InventoryFieldDisplay("Version", Value("profileVersion")));
            section.Fields.Add(new InventoryFieldDisplay("Ausgewertet", Value("evaluatedAt")));
            section.Fields.Add(new InventoryFieldDisplay("Ergebnis", ProcurementUi.DisplayValue(Value("status"))));
            if (summary.Value.TryGetProperty("appliedRules", out var rules) && rules.ValueKind == JsonValueKind.Array)
            {
                // An empty array adds this notice and the loop below then adds nothing.
                if (rules.GetArrayLength() == 0) section.Fields.Add(new InventoryEmptyState("Keine passende Regel", "Der Snapshot enthält für diesen Vorgang keine angewandte Regel."));
                foreach (var rule in rules.EnumerateArray())
                {
                    var title = rule.TryGetProperty("title", out var p) ? ProcurementUi.Value(p) : "Regel";
                    var code = rule.TryGetProperty("code", out var c) ? ProcurementUi.Value(c) : "";
                    var stack = new VerticalStackLayout { Spacing = 3 };
                    stack.Children.Add(Text(title, true));
                    stack.Children.Add(Text(code, false));
                    // Declared per rule so each "show rule" handler keeps its own ID; a missing or
                    // unparsable ID simply omits the button.
                    Guid ruleId = default;
                    if (rule.TryGetProperty("ruleDefinitionId", out var rid) && Guid.TryParse(rid.GetString(), out ruleId))
                    {
                        var open = InventoryVisual.Action("Regel anzeigen", false, false);
                        open.Clicked += (_, _) => Navigation.OpenProcurementDetail("rules", ruleId);
                        stack.Children.Add(open);
                    }
                    if (rule.TryGetProperty("sources", out var sources) && sources.ValueKind == JsonValueKind.Array)
                        foreach (var source in sources.EnumerateArray())
                        {
                            var label = source.TryGetProperty("title", out var t) ? ProcurementUi.Value(t) : "Quelle";
                            // Sources without a parsable `sourceId` get no button and are not
                            // listed at all.
                            if (source.TryGetProperty("sourceId", out var sid) && Guid.TryParse(sid.GetString(), out var sourceId))
                            {
                                var open = InventoryVisual.Action($"Quelle: {label}", false, false);
                                open.Clicked += (_, _) => Navigation.OpenProcurementDetail("sources", sourceId);
                                stack.Children.Add(open);
                            }
                        }
                    section.Fields.Add(Card(stack));
                }
            }
            // Shows the number of generated output entries, or "0" when `outputs` is missing or
            // not an array; conflicts below are counted the same way.
            section.Fields.Add(new InventoryFieldDisplay("Erzeugte Anforderungen", summary.Value.TryGetProperty("outputs", out var outputs) && outputs.ValueKind == JsonValueKind.Array ? outputs.GetArrayLength().ToString() : "0"));
            section.Fields.Add(new InventoryFieldDisplay("Konflikte", summary.Value.TryGetProperty("conflicts", out var conflicts) && conflicts.ValueKind == JsonValueKind.Array ? conflicts.GetArrayLength().ToString() : "0"));
        }
        Body.Add(section);
    }
}
