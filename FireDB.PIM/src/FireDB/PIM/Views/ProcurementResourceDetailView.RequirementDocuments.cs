/*
 * Renders the workspace for a mandatory minimum-specification requirement and handles the actions
 * it offers. The user can open an accepted document and move it through its workflow, adopt an
 * existing scanned document or a published structured specification, upload a new one, or declare
 * with a reason that none is required. It also previews and generates the order document. The
 * handlers share the view's id, vm, resourceDocuments, structuredSpecificationCandidates and the
 * documentWorkspace and operations clients. Each change asks for confirmation, sends a newly
 * generated Guid with the call, then refreshes the task list and either opens the owning case or
 * reloads this view.
 */
using FireDB.Client.Procurement.Errors;
using FireDB.Client.Procurement.Repositories;
using FireDB.Client.Procurement.ViewModels;
using FireDB.PIM.Controls;
using FireDB.PIM.Views;
using FireDB.Shared.DTOs.Procurement;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FireDB.PIM.Views;

public sealed partial class ProcurementResourceDetailView : ProcurementViewBase
{
    private void RenderDocumentRequirementWorkspace(ProcurementResourceDto requirement)
    {
        // The back button needs both the target id and the target type. A missing target_type is
        // treated as ProcurementCase.
        var target = GuidValue(requirement, "target_id");
        var targetType = StringValue(requirement, "target_type") ?? "ProcurementCase";
        var back = FireDB.PIM.Controls.InventoryVisual.HeaderAction("Zurück zur Beschaffungsakte", false);
        // The pattern binds as targetType is ("ProcurementCase" or "Case"), so any other target
        // type, or a missing id, leaves the button disabled.
        back.IsEnabled = target.HasValue && targetType is "ProcurementCase" or "Case";
        // The handler is attached only when the button is enabled, which also guarantees that
        // target has a value when the null-forgiving Value is read.
        if (back.IsEnabled) back.Clicked += (_, _) => Navigation.OpenProcurementDetail("cases", target!.Value);
        Navigation.Workspace.SetHeader(new InventoryManagementHeader("Mindest-Spezifikation", "Pflichtdokument für den Beschaffungsvorgang", null, [back, RefreshButton()]));
        // A NotRequired resolution takes precedence over Status, so a requirement that is both
        // Satisfied and NotRequired shows the not-required title.
        var title = StringValue(requirement, "resolution_type") == "NotRequired" ? "Keine Spezifikation erforderlich" : requirement.Status == "Satisfied" ? "Erfüllt" : "Dokument erforderlich";
        Body.Children.Add(new Border
        {
            BackgroundColor = Color.FromArgb(requirement.Status == "Satisfied" ? "#DCFCE7" : "#FEF3C7"),
            Stroke = InventoryVisual.Color("PimBorderLight", "#E5E7EB"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Padding = 12,
            Content = new VerticalStackLayout { Spacing = 3 }.With(content =>
            {
                content.Children.Add(Text(title, true));
                content.Children.Add(Text(requirement.Status == "Satisfied" ? "Diese Vorgabe ist nachvollziehbar erledigt." : "Hinterlegen Sie eine Mindest-Spezifikation oder entscheiden Sie ausdrücklich und begründet, dass für diesen Vorgang keine Spezifikation erforderlich ist."));
                return content;
            })
        });
        var section = new InventorySection("Was ist zu tun?", "Nur die fachlich notwendige Entscheidung für diesen Vorgang.");
        section.Fields.Add(new InventoryFieldDisplay("Geforderter Nachweis", "Mindest-Spezifikation"));
        section.Fields.Add(new InventoryFieldDisplay("Erforderlicher Zustand", DocumentState(StringValue(requirement, "required_minimum_state"))));
        var documentId = GuidValue(requirement, "accepted_document_id");
        // Searches every version of every document family for the accepted document id and takes
        // the first match. The result is null when there is no accepted id, when resourceDocuments
        // is null, or when no version matches.
        var document = documentId is { } acceptedId ? resourceDocuments?.Items.SelectMany(x => x.Versions).FirstOrDefault(x => x.DocumentId == acceptedId) : null;
        // An accepted document is shown together with its workflow actions regardless of the
        // requirement's Status. The selection branches below appear only when no document is found
        // and the requirement is not yet Satisfied.
        if (document is not null)
        {
            section.Fields.Add(new InventoryFieldDisplay("Hinterlegtes Dokument", document.OriginalFilename));
            section.Fields.Add(new InventoryFieldDisplay("Bearbeitungsstand", DocumentState(document.WorkflowState)));
            var actions = new HorizontalStackLayout { Spacing = 8 };
            var open = FireDB.PIM.Controls.InventoryVisual.Action("Dokument öffnen", false, false);
            open.Clicked += async (_, _) => await OpenResourceDocument(document);
            actions.Children.Add(open);
            // DocumentActions decides which action strings apply to the current workflow state.
            // Submit, review and approve pass true as the second Action argument, while return and
            // reject pass false.
            foreach (var action in DocumentActions(document.WorkflowState))
            {
                var button = FireDB.PIM.Controls.InventoryVisual.Action(DocumentActionLabel(action), action is "submit" or "review" or "approve", false);
                // The foreach variable is fresh on every iteration, so each button's lambda keeps
                // its own action string.
                button.Clicked += async (_, _) => await ExecuteRequirementDocumentAction(document, action);
                actions.Children.Add(button);
            }
            section.Fields.Add(actions);
        }
        else if (requirement.Status != "Satisfied")
        {
            // Only families of this document type are offered. A missing document_type falls back
            // to Specification, and the comparison ignores case.
            var requiredType = StringValue(requirement, "document_type") ?? "Specification";
            // Each family contributes only its highest-numbered version, and only if that
            // version's SecurityScanStatus is Clean. For example, a family whose version 1 is
            // Clean but whose version 2 is still pending is skipped entirely. If resourceDocuments
            // is null, the result is an empty array.
            var availableDocuments = resourceDocuments?.Items.Where(f => string.Equals(f.DocumentType, requiredType, StringComparison.OrdinalIgnoreCase)).Select(f => (Family: f, Version: f.Versions.OrderByDescending(v => v.VersionNumber).FirstOrDefault())).Where(x => x.Version is not null && x.Version.SecurityScanStatus == "Clean").ToArray() ?? [];
            if (availableDocuments.Length > 0)
            {
                var existingSection = new InventorySection("Vorhandenes Dokument verwenden", "Ein bereits sicher gespeichertes Dokument aus dieser Beschaffungsakte kann verbindlich als Mindest-Spezifikation festgelegt werden.");
                foreach (var item in availableDocuments)
                {
                    // The Where clause above removed null versions, so the null-forgiving operator
                    // holds here.
                    var candidate = item.Version!;
                    var use = FireDB.PIM.Controls.InventoryVisual.Action(item.Family.Title + " · " + candidate.OriginalFilename, true, false);
                    use.Clicked += async (_, _) => await SelectExistingRequirementDocument(candidate);
                    existingSection.Fields.Add(use);
                    existingSection.Fields.Add(new InventoryFieldDisplay("Bearbeitungsstand", DocumentState(candidate.WorkflowState)));
                }
                section.Fields.Add(existingSection);
            }
            // Count is read without a null check, so structuredSpecificationCandidates must
            // already be set whenever this branch renders.
            if (structuredSpecificationCandidates.Count > 0)
            {
                var structuredSection = new InventorySection("Vorbereitete Spezifikation verwenden", "Eine veröffentlichte strukturierte Spezifikation kann verbindlich als Mindest-Spezifikation für diesen Vorgang festgelegt werden.");
                foreach (var candidate in structuredSpecificationCandidates)
                {
                    var use = FireDB.PIM.Controls.InventoryVisual.Action($"{candidate.Title} · Version {candidate.VersionNumber}", true, false);
                    use.Clicked += async (_, _) => await SelectStructuredSpecification(candidate);
                    structuredSection.Fields.Add(use);
                    structuredSection.Fields.Add(new InventoryFieldDisplay("Inhalt", candidate.Purpose));
                }
                section.Fields.Add(structuredSection);
            }
            // Upload and not-required are always offered in this branch, even when existing or
            // structured candidates are listed above them.
            var actions = new HorizontalStackLayout { Spacing = 10 };
            var upload = FireDB.PIM.Controls.InventoryVisual.Action("Mindest-Spezifikation hinterlegen", true, false);
            upload.Clicked += async (_, _) => await UploadMinimumSpecificationAsync(requirement);
            actions.Children.Add(upload);
            var notRequired = FireDB.PIM.Controls.InventoryVisual.Action("Keine Spezifikation erforderlich", false, false);
            notRequired.Clicked += async (_, _) => await MarkRequirementNotRequired();
            actions.Children.Add(notRequired);
            section.Fields.Add(actions);
            section.Fields.Add(new InventoryFieldDisplay("Danach", "Das Dokument wird sicher geprüft und – abhängig von der Vorgabe – zur Prüfung und Freigabe weitergegeben."));
        }
        else if (StringValue(requirement, "resolution_type") == "NotRequired")
            section.Fields.Add(new InventoryFieldDisplay("Begründung", StringValue(requirement, "resolution_reason") ?? "Begründete Ausnahme wurde gespeichert."));
        // The task section is added in every case. In the Satisfied case that has no accepted
        // document and no NotRequired resolution, it holds only the two fixed fields.
        Body.Children.Add(section);
    }

    private async Task SelectExistingRequirementDocument(ProcurementDocumentVersionDto document)
    {
        var confirm = await Owner().DisplayAlert("Mindest-Spezifikation festlegen", "Soll '" + document.OriginalFilename + "' verbindlich als Mindest-Spezifikation dieses Vorgangs verwendet werden?", "Festlegen", "Abbrechen");
        if (!confirm) return;
        try
        {
            // Resource, target id and target type are read before the server call, and the
            // navigation decision below relies on these captured values.
            var resource = vm.Resource;
            var targetId = resource is null ? null : GuidValue(resource, "target_id");
            var targetType = resource is null ? null : StringValue(resource, "target_type");
            // Sends this view's resource id together with the chosen version's DocumentId.
            await documentWorkspace.SelectExistingDocumentAsync(id, document.DocumentId, Guid.NewGuid());
            await Navigation.Workspace.RefreshTasksAsync();
            // After success the user goes back to the owning case when the target is a case.
            // Otherwise this view reloads so the new state is shown.
            if (targetId is { } caseId && targetType is "ProcurementCase" or "Case")
                Navigation.OpenProcurementDetail("cases", caseId);
            else await ReloadAsync();
        }
        catch (Exception problem)
        {
            // For client exceptions, the server's reason code is shown when present and a generic
            // rejection text otherwise. For any other exception, its Message is shown.
            await Owner().DisplayAlert("Dokument konnte nicht festgelegt werden", problem is ProcurementClientException clientProblem ? clientProblem.Error.ReasonCode ?? "Die serverseitige Prüfung hat die Auswahl abgelehnt." : problem.Message, "OK");
        }
    }

    private async Task SelectStructuredSpecification(ProcurementStructuredSpecificationCandidateDto candidate)
    {
        var confirm = await Owner().DisplayAlert("Mindest-Spezifikation festlegen", $"Soll '{candidate.Title}' (Version {candidate.VersionNumber}) verbindlich als Mindest-Spezifikation dieses Vorgangs verwendet werden?", "Festlegen", "Abbrechen");
        if (!confirm) return;
        try
        {
            var resource = vm.Resource;
            var targetId = resource is null ? null : GuidValue(resource, "target_id");
            var targetType = resource is null ? null : StringValue(resource, "target_type");
            // Works like selecting an existing document, but identifies the choice by the
            // candidate's SpecificationVersionId.
            await documentWorkspace.SelectStructuredSpecificationAsync(id, candidate.SpecificationVersionId, Guid.NewGuid());
            await Navigation.Workspace.RefreshTasksAsync();
            if (targetId is { } caseId && targetType is "ProcurementCase" or "Case")
                Navigation.OpenProcurementDetail("cases", caseId);
            else await ReloadAsync();
        }
        catch (Exception problem)
        {
            await Owner().DisplayAlert("Spezifikation konnte nicht festgelegt werden", problem is ProcurementClientException clientProblem ? clientProblem.Error.ReasonCode ?? "Die serverseitige Prüfung hat die Auswahl abgelehnt." : problem.Message, "OK");
        }
    }

    private async Task MarkRequirementNotRequired()
    {
        // The prompt returns null on cancel, and the input is limited to 4000 characters.
        var reason = await Owner().DisplayPromptAsync("Keine Spezifikation erforderlich", "Begründen Sie verbindlich, warum für diesen Vorgang keine Spezifikation benötigt wird:", "Weiter", "Abbrechen", maxLength: 4000);
        // The trimmed reason must have at least 10 characters. For example, "  kurz  " trims to
        // four characters and is rejected.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 10)
        {
            // A cancelled prompt (null) returns silently. Only entered text that is blank or too
            // short triggers the alert.
            if (reason is not null)
                await Owner().DisplayAlert("Begründung erforderlich", "Bitte geben Sie eine nachvollziehbare Begründung mit mindestens 10 Zeichen ein.", "OK");
            return;
        }
        var confirm = await Owner().DisplayAlert(
            "Entscheidung bestätigen",
            "Die Pflicht wird als fachlich nicht erforderlich dokumentiert. Die Entscheidung wird mit Ihrer Identität und Begründung protokolliert.",
            "Verbindlich bestätigen",
            "Abbrechen");
        if (!confirm) return;
        try
        {
            var resource = vm.Resource;
            var targetId = resource is null ? null : GuidValue(resource, "target_id");
            var targetType = resource is null ? null : StringValue(resource, "target_type");
            // The trimmed reason is what gets sent and stored, not the raw input.
            await documentWorkspace.MarkNotRequiredAsync(id, reason.Trim(), Guid.NewGuid());
            await Navigation.Workspace.RefreshTasksAsync();
            if (targetId is { } caseId && targetType is "ProcurementCase" or "Case")
                Navigation.OpenProcurementDetail("cases", caseId);
            else await ReloadAsync();
        }
        catch (Exception problem)
        {
            await Owner().DisplayAlert("Entscheidung nicht möglich", problem is ProcurementClientException clientProblem ? clientProblem.Error.ReasonCode ?? "Erforderliche Berechtigung fehlt oder der Zustand wurde geändert." : problem.Message, "OK");
        }
    }

    private async Task ExecuteRequirementDocumentAction(ProcurementDocumentVersionDto version, string action)
    {
        string? reason = null;
        // Only return and reject ask for a reason. For every other action, reason stays null and
        // is passed on as null.
        if (action is "return" or "reject")
            reason = await Owner().DisplayPromptAsync(DocumentActionLabel(action), "Begründung:", "OK", "Cancel");
        // A cancelled or blank reason aborts the return or reject before the confirmation dialog
        // is shown.
        if (action is "return" or "reject" && string.IsNullOrWhiteSpace(reason)) return;
        var confirm = await Owner().DisplayAlert(DocumentActionLabel(action), $"Dokumentversion {version.VersionNumber} verbindlich bearbeiten?", "Ausführen", "Abbrechen");
        if (!confirm) return;
        try
        {
            // Submit calls SubmitReviewAsync. Review and return call ReviewAsync with Accepted or
            // ReturnedForRevision. Every other action goes to ApproveAsync, where approve maps to
            // Approved and anything else, such as reject, maps to Rejected.
            if (action == "submit") await documentWorkspace.SubmitReviewAsync(version.DocumentId);
            else if (action is "review" or "return") await documentWorkspace.ReviewAsync(version.DocumentId, action == "review" ? "Accepted" : "ReturnedForRevision", reason, Guid.NewGuid());
            else await documentWorkspace.ApproveAsync(version.DocumentId, action == "approve" ? "Approved" : "Rejected", reason, Guid.NewGuid());
            // Unlike the selection handlers, this stays on the view: it reloads first, then
            // refreshes the task list.
            await ReloadAsync(); await Navigation.Workspace.RefreshTasksAsync();
        }
        catch (Exception problem) { await Owner().DisplayAlert("Bearbeitung nicht möglich", problem is ProcurementClientException clientProblem ? clientProblem.Error.ReasonCode ?? "Die serverseitige Prüfung hat die Aktion abgelehnt." : problem.Message, "OK"); }
    }

    private async Task OpenOrderDocumentPreview(Button button)
    {
        try
        {
            // The button is disabled while the preview request runs, which prevents repeated
            // clicks.
            button.IsEnabled = false;
            var file = await operations.OrderDocumentPreviewAsync(id);
            // The cache file name depends only on the resource id, so each preview overwrites the
            // previous one.
            var path = Path.Combine(FileSystem.CacheDirectory, $"bestellung-{id:D}-entwurf.pdf");
            // The file is written completely before the launcher opens it.
            await File.WriteAllBytesAsync(path, file.Content);
            await Launcher.Default.OpenAsync(new OpenFileRequest("Bestellung · ENTWURF – NICHT VERSENDEN", new ReadOnlyFile(path, file.MimeType)));
        }
        catch (Exception problem)
        {
            var reason = problem is ProcurementClientException client ? client.Error.ReasonCode : null;
            // Known reason codes map to German explanations. Unknown codes are shown as they are,
            // and non-client exceptions show their Message.
            var detail = reason switch
            {
                "order_template_pdf_converter_unavailable" => "Die PDF-Konvertierung ist auf dem Server nicht eingerichtet.",
                "order_template_render_timeout" => "Die Umwandlung der Bestellvorlage hat zu lange gedauert. Bitte versuchen Sie es erneut.",
                "order_template_render_failed" => "Die Bestellvorlage konnte nicht in eine PDF-Vorschau umgewandelt werden. Bitte prüfen Sie die Vorlage oder wenden Sie sich an die Administration.",
                "order_document_lines_missing" => "Die Bestellung enthält noch keine Positionen.",
                _ => reason ?? problem.Message
            };
            await Owner().DisplayAlert("Vorschau konnte nicht erstellt werden", detail, "OK");
        }
        finally
        {
            // The button is re-enabled only when the template readiness reports Ready; a null
            // readiness leaves it disabled.
            button.IsEnabled = orderTemplateReadiness?.Ready == true;
        }
    }

    private async Task GenerateOrderDocument(Button button)
    {
        var confirm = await Owner().DisplayAlert("Bestelldokument erstellen", "Die aktuell freigegebene Bestellung wird mit der aufgelösten Vorlagenversion unveränderlich erzeugt und in der Dokumentablage registriert.", "Erstellen", "Abbrechen");
        if (!confirm) return;
        try
        {
            // The button is disabled during generation. The finally block below always re-enables
            // it, even when a failure occurs, and unlike the preview handler it does not check
            // template readiness.
            button.IsEnabled = false;
            await operations.GenerateOrderDocumentAsync(id, Guid.NewGuid());
            // Loads the PurchaseOrder documents for this id again and re-renders, so the newly
            // registered document appears before the success message is shown.
            resourceDocuments = await documentWorkspace.ForResourceAsync("PurchaseOrder", id);
            Render();
            await Owner().DisplayAlert("Bestelldokument erstellt", "Das Dokument wurde versioniert gespeichert und kann im Dokumentbereich geöffnet oder lokal gespeichert werden.", "OK");
        }
        catch (Exception problem)
        {
            await Owner().DisplayAlert("Bestelldokument konnte nicht erstellt werden", problem is ProcurementClientException client ? client.Error.ReasonCode ?? "Die fachlichen Voraussetzungen oder die Vorlagenkonfiguration sind unvollständig." : problem.Message, "OK");
        }
        finally { button.IsEnabled = true; }
    }
}
