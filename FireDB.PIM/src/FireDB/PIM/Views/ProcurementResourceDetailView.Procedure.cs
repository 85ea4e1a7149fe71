/*
 * Renders the procurement detail pages for one resource. RenderResource picks a renderer from the
 * `kind` field and the selected tab label: dedicated workspace methods for some kinds and tabs, a
 * regulatory explanation section, or a generic section built from the resource's Fields.
 * RenderProcedureWorkspace builds procedure tabs from JSON fields read through local helpers, and
 * on the overview tab it offers a cancel action that asks for a reason, asks for confirmation,
 * sends the row version and reloads. StatusBanner and BlockerClassification turn server status and
 * blocker type codes into German display text. PrepareFormalSolicitation asks the server to
 * prepare a solicitation and opens whatever resource the server returns.
 */
namespace FireDB.PIM.Views;

using System.Text.Json;
using Microsoft.Maui.Controls.Shapes;
using FireDB.Client.Procurement.Repositories;
using FireDB.Client.Procurement.ViewModels;
using FireDB.PIM.Controls;
using FireDB.Shared.DTOs.Procurement;

/// <summary>Detail view for fachliche Beschaffungsdatensätze.</summary>
public sealed partial class ProcurementResourceDetailView : ProcurementViewBase
{
    /// <summary>
    /// Known blocker type codes map to fixed labels, and the match is case-sensitive. Any other
    /// type, including null, falls through to the blocker's own Title, so an unlisted server type
    /// still shows readable text.
    /// </summary>
    private static string BlockerClassification(ProcurementProcessBlockerDto blocker) => blocker.Type switch
    {
        "RequiredDocument" => "Blocker: Erforderliches Dokument",
        "RegulatoryConflict" => "Blocker: Regulatorischer Konflikt",
        "MissingSpecification" => "Blocker: Fehlende Spezifikation",
        "MissingApproval" => "Blocker: Fehlende Freigabe",
        "MissingProcedure" => "Blocker: Fehlendes Verfahren",
        "MissingSolicitation" => "Blocker: Fehlende Angebotsanfrage",
        "MissingBidOpening" => "Blocker: Ausstehende Angebotsöffnung",
        "MissingEvaluation" => "Blocker: Ausstehende Bewertung",
        "MissingAward" => "Blocker: Fehlender Zuschlag",
        "MissingSupplierLink" => "Blocker: Fehlende Lieferantenzuordnung",
        "MissingOrderApproval" => "Blocker: Ausstehende Bestellfreigabe",
        "MissingReceipt" => "Blocker: Fehlender Wareneingang",
        "DomainConflict" => "Blocker: Fachlicher Konflikt",
        _ => "Blocker: " + blocker.Title,
    };

    private Border StatusBanner(ProcurementResourceDto resource, IReadOnlyCollection<Button> commands)
    {
        // A missing status is shown as "Unbekannt". Lowercased, that text matches no arm, so it
        // gets the default background.
        var status = resource.Status ?? "Unbekannt";
        // Lowercasing with the invariant culture makes the background match ignore case. For
        // example, "PendingApproval" becomes "pendingapproval" and takes the second arm.
        var normalized = status.ToLowerInvariant();
        var background = normalized switch
        {
            "finalized" or "placed" or "issued" or "approved" => "#DCFCE7",
            "prepared" or "pendingapproval" => "#FEF3C7",
            "cancelled" or "rejected" => "#FEE2E2",
            _ => "#DBEAFE",
        };
        // Receipts in the prepared or finalized state get fixed texts, whatever commands are
        // passed. Otherwise the captions of the given buttons are joined: buttons "Freigeben" and
        // "Ablehnen" give "Verfügbare Aktionen: Freigeben, Ablehnen". With no buttons, a no-action
        // note is shown.
        var explanation = kind == "receipts" && normalized == "prepared" ? "Vorbereitet und mengenwirksam reserviert. Mit „Finalisieren“ wird die autoritative Inventarbuchung ausgeführt." : kind == "receipts" && normalized == "finalized" ? "Finalisiert. Die autoritative Inventarbuchung ist abgeschlossen; dieser Zustand ist nicht erneut finalisierbar." : commands.Count > 0 ? "Verfügbare Aktionen: " + string.Join(", ", commands.Select(x => x.Text)) : "Für diesen aktuellen Fachzustand ist keine weitere Aktion verfügbar.";
        // For draft requirements, the second text line ignores the computed explanation and shows
        // a fixed draft note, even when commands exist.
        return new Border
        {
            BackgroundColor = Color.FromArgb(background),
            Stroke = InventoryVisual.Color("PimBorderLight", "#E5E7EB"),
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = 10,
            Content = new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    Text("Status: " + ProcurementUi.DisplayValue(status), true),
                    Text(kind == "requirements" && normalized == "draft" ? "Der Bedarf wurde gespeichert und kann noch bearbeitet oder zur Freigabe eingereicht werden." : explanation),
                },
            },
        };
    }

    /// <summary>
    /// Order of the checks decides the result. Solicitations, tenders and procedures take their
    /// workspace on every tab. Case, specification, requirement and order tabs go to their own
    /// renderers. Only tabs with no earlier match reach the explanation check and then the generic
    /// section.
    /// </summary>
    private void RenderResource(ProcurementResourceDto x, string selected)
    {
        // Solicitations and tenders share one workspace, which receives the selected tab label.
        if (kind is "solicitations" or "tenders") { RenderSolicitationWorkspace(x, selected); return; }
        if (kind == "procedures") { RenderProcedureWorkspace(x, selected); return; }
        if (kind == "cases" && selected == "Grunddaten") { RenderCaseOverview(x); return; }
        if (kind == "cases" && selected == "Bedarfe") { RenderCaseRequirements(x); return; }
        if (kind == "cases" && selected == "Spezifikationen") { RenderCaseSpecification(x); return; }
        if (kind == "cases" && selected == "Geltende Vorgaben") { RenderCaseRules(x); return; }
        if (kind == "specifications" && selected == "Übersicht") { RenderSpecificationWorkspace(x); return; }
        if (kind == "requirements" && selected == "Übersicht") { RenderRequirementOverview(x); return; }
        if (kind == "requirements" && selected == "Positionen") { RenderRequirementPositions(x); return; }
        if (kind == "requirements" && selected == "Beschaffungsvorgang") { RenderRequirementCases(x); return; }
        if (kind == "requirements" && selected == "Geltende Vorgaben") { RenderRequirementRules(x); return; }
        if (kind == "orders" && selected == "Positionen") { RenderOrderPositions(x); return; }
        if (kind == "orders" && selected == "Bedarfszuordnung") { RenderOrderRequirementAllocations(x); return; }
        // The pattern needs both the regulatory decision view model and a non-null Explanation. If
        // either is missing, the tab falls through to the generic section below.
        if (selected == "Erklärung" && vm is ProcurementRegulatoryDecisionViewModel { Explanation: { } explanation })
        {
            // A null MatchedRuleVersionIds shows as an empty string, and a null Evidence list
            // counts as 0.
            var regulatorySection = new InventorySection("Regulatorische Erklärung", explanation.Redacted ? "Redigierte Serverprojektion" : "Freigegebene Serverprojektion")
            {
                Fields =
                {
                    new InventoryFieldDisplay("Status", explanation.Status),
                    new InventoryFieldDisplay("Input Hash", explanation.InputHash),
                    new InventoryFieldDisplay("Redigiert", explanation.Redacted ? "Ja" : "Nein"),
                    new InventoryFieldDisplay("Regelbeiträge", string.Join(", ", explanation.MatchedRuleVersionIds ?? [])),
                    new InventoryFieldDisplay("Evidenz", (explanation.Evidence?.Count ?? 0).ToString()),
                },
            };
            Body.Add(regulatorySection);
            return;
        }
        // Generic fallback: the overview tab and all other tabs use different subtitles.
        var section = new InventorySection(selected, selected == "Übersicht" ? "Aktuell gespeicherter und serverseitig geprüfter Stand." : "Für diesen Fachbereich verfügbare Informationen.");
        // Only the overview tab adds number, status and update time. A null UpdatedAt passes null.
        // Otherwise the value is shown in local time with the "g" short date-and-time pattern of
        // the current culture.
        if (selected == "Übersicht") { section.Fields.Add(new InventoryFieldDisplay("Nummer", x.Number)); section.Fields.Add(new InventoryFieldDisplay("Status", ProcurementUi.DisplayValue(x.Status))); section.Fields.Add(new InventoryFieldDisplay("Aktualisiert", x.UpdatedAt?.LocalDateTime.ToString("g"))); }
        // The overview lists every field. Other tabs keep only the fields whose key MatchesTab
        // accepts for that tab label.
        foreach (var field in x.Fields.Where(f => selected == "Übersicht" || MatchesTab(f.Key, selected))) section.Fields.Add(new InventoryFieldDisplay(ProcurementUi.FieldLabel(field.Key), ProcurementUi.Value(field.Value)));
        // The count is checked after both additions. Since the overview always has three fields,
        // the empty state can only appear on other tabs.
        if (section.Fields.Count == 0) section.Fields.Add(new InventoryEmptyState("Keine Projektion verfügbar", "Der Server stellt für diesen Bereich derzeit keine zusätzlichen Read-Model-Felder bereit."));
        Body.Add(section);
        // For the listed kinds, a note that changes go through a new version is appended after the
        // section, on every tab that reaches this point.
        if (kind is "specifications" or "solicitations" or "tenders" or "participants" or "openings" or "evaluations" or "documents" or "document-requirements" or "regulatory" or "regulatory-sources") Body.Add(new InventoryEmptyState("Bearbeitungshinweis", "Freigegebene Datensätze werden nicht überschrieben. Änderungen erfolgen nachvollziehbar über eine neue Version."));
    }

    /// <summary>
    /// The local functions bind `resource`, so the tab code can read keys without repeating it. The
    /// three Render aliases stand for the prerequisite checklist, the tender rounds and the tender
    /// preparation builders.
    /// </summary>
    private void RenderProcedureWorkspace(ProcurementResourceDto resource, string selected)
    {
        string Get(string key) => Value(resource, key);
        IEnumerable<JsonElement> Array(string key) => ListItems(resource, key);
        JsonElement? Optional(string key) => Field(resource, key);
        void RenderLifecycle() => BuildPrerequisiteChecklist(resource);
        void RenderProcedureSolicitations() => BuildTenderRounds(resource);
        void RenderProcedureEvaluations() => BuildTenderPreparation(resource);
        // The overview shows the summary first, then the same three blocks as the "Ausschreibung"
        // tab, then the optional cancel button.
        if (selected == "Übersicht")
        {
            var summary = new InventorySection("Vergabeverfahren", "Übergeordneter formaler Vorgang; Ausschreibungen werden als eigenständige Runden geführt.");
            summary.Fields.Add(new InventoryFieldDisplay("Verfahrensnummer", resource.Number));
            summary.Fields.Add(new InventoryFieldDisplay("Bezeichnung", resource.Title));
            summary.Fields.Add(new InventoryFieldDisplay("Beschaffungsakte", Get("case_number") + " · " + Get("case_title")));
            summary.Fields.Add(new InventoryFieldDisplay("Status", ProcurementUi.DisplayValue(resource.Status)));
            summary.Fields.Add(new InventoryFieldDisplay("Nächster Schritt", ProcurementUi.DisplayValue(Get("next_action"))));
            Body.Add(summary);
            RenderLifecycle();
            RenderProcedureSolicitations();
            RenderProcedureEvaluations();
            // The cancel button appears only when the status is not exactly "Cancelled" (a
            // case-sensitive check, unlike StatusBanner) and a row version exists. The version
            // captured when the page was built is sent. A blank reason or a declined dialog stops
            // before any request; in that dialog "Abbrechen" is the proceed button. Each attempt
            // sends a new Guid, and the page reloads only when RunCommandAsync reports success.
            if (resource.Status != "Cancelled" && resource.RowVersion.HasValue) { var version = resource.RowVersion.GetValueOrDefault(); var cancel = InventoryVisual.Action("Verfahren abbrechen", destructive: false, primary: false); cancel.Clicked += async (_, _) => { var reason = await Owner().DisplayPromptAsync("Verfahren abbrechen", "Abbruchsgrund"); if (string.IsNullOrWhiteSpace(reason)) return; if (!await Owner().DisplayAlert("Verfahren abbrechen", "Das Verfahren bleibt nachvollziehbar gespeichert. Fortfahren?", "Abbrechen", "Zurück")) return; if (await RunCommandAsync("Verfahren konnte nicht abgebrochen werden", () => operations.CancelProcedureAsync(id, new ProcedureCancelDto(version, reason.Trim()), Guid.NewGuid()))) await ReloadAsync(); }; Body.Add(cancel); }
            return;
        }
        if (selected == "Verfahrensgrundlagen")
        {
            var foundation = new InventorySection("Verfahrensgrundlagen", "Serverseitig gespeicherte, nachvollziehbare Grundlage des gewählten Verfahrens.");
            foundation.Fields.Add(new InventoryFieldDisplay("Verfahrensart", ProcurementUi.DisplayValue(Get("procedure_type_key"))));
            foundation.Fields.Add(new InventoryFieldDisplay("Vertragswert", Get("estimated_contract_value") + " " + Get("currency_code")));
            foundation.Fields.Add(new InventoryFieldDisplay("Wertbasis", ProcurementUi.DisplayValue(Get("value_basis"))));
            foundation.Fields.Add(new InventoryFieldDisplay("Abgabefrist", Get("submission_deadline")));
            foundation.Fields.Add(new InventoryFieldDisplay("Rechtsträger", Get("legal_entity_display_name")));
            Body.Add(foundation);
            var demand = new InventorySection("Bedarf und anfordernde Stelle", "Der vollständige Ursprung bleibt auch bei mehreren Ausschreibungsrunden dynamisch sichtbar.");
            // Each requirement adds five rows. Its first row is labelled with the requirement
            // number, which groups the repeated labels that follow.
            foreach (var requirement in Array("requirements"))
            {
                demand.Fields.Add(new InventoryFieldDisplay(String(requirement, "number", "Bedarf"), String(requirement, "title", "–")));
                demand.Fields.Add(new InventoryFieldDisplay("Anfordernde Person", String(requirement, "requesterDisplayName", "–")));
                demand.Fields.Add(new InventoryFieldDisplay("Anfordernde Stelle", String(requirement, "requestingOrtswehrDisplayName", "–")));
                demand.Fields.Add(new InventoryFieldDisplay("Begründung", String(requirement, "reason", "–")));
                demand.Fields.Add(new InventoryFieldDisplay("Priorität / Wunschtermin", String(requirement, "priority", "–") + " · " + String(requirement, "desiredDate", "–")));
            }
            foreach (var line in Array("requirement_lines"))
            {
                // Example: lineNumber 2, title "Helm", quantity 10, unit "Stk" and description
                // "Gr. L" give the label "Position 2: Helm" and the value "10 Stk · Gr. L".
                demand.Fields.Add(new InventoryFieldDisplay("Position " + String(line, "lineNumber", "–") + ": " + String(line, "title", "–"), $"{String(line, "quantity", "–")} {String(line, "unit", "–")} · {String(line, "description", "–")}"));
            }
            Body.Add(demand);
            return;
        }
        // Shows the same three blocks as the overview tab, without the summary and the cancel
        // action.
        if (selected == "Ausschreibung")
        {
            RenderLifecycle();
            RenderProcedureSolicitations();
            RenderProcedureEvaluations();
            return;
        }
        if (selected == "Geltende Vorgaben")
        {
            var rules = new InventorySection("Geltende Vorgaben", "Regulatorische Vorgaben und die im Ausschreibungsentwurf festzulegenden Verfahrensbedingungen.");
            // A decision counts as linked only when the field is a JSON object. An absent field or
            // a non-object value shows "Noch nicht verknüpft". A missing status or version
            // property inside the object shows "–".
            if (Optional("regulatory_decision") is { ValueKind: System.Text.Json.JsonValueKind.Object } decision)
            {
                rules.Fields.Add(new InventoryFieldDisplay("Regelentscheidung", decision.TryGetProperty("status", out var status) ? ProcurementUi.DisplayValue(ProcurementUi.Value(status)) : "–"));
                rules.Fields.Add(new InventoryFieldDisplay("Unveränderlicher Snapshot", decision.TryGetProperty("version", out var version) ? "Version " + ProcurementUi.Value(version) : "–"));
            }
            else { rules.Fields.Add(new InventoryFieldDisplay("Regelentscheidung", "Noch nicht verknüpft")); }
            // These eight topics are fixed checklist text written here, not values taken from the
            // server.
            foreach (var (title, value) in new[] { ("Bekanntmachung und Zugang", "Veröffentlichungsweg, Abruf der Unterlagen und Kommunikation"), ("Teilnahme und Eignung", "Eignungsanforderungen, Ausschlussgründe und erforderliche Nachweise"), ("Leistungsbeschreibung", "Eindeutige Leistungsbeschreibung, Lose und zulässige Varianten"), ("Wertung und Zuschlag", "Zuschlagskriterien, Gewichtung und Bewertungsmethode"), ("Fristen", "Teilnahme-, Angebots- und Bindefrist sowie mögliche Verlängerungen"), ("Einreichung", "Form, Übermittlungsweg, Vertraulichkeit und verspätete Eingänge"), ("Vertragsbedingungen", "Ausführung, Zahlung, Sicherheiten und lokale Vertragsbedingungen"), ("Dokumentation", "Änderungen, Bieterkommunikation, Entscheidungen und Vergabevermerk") }) rules.Fields.Add(new InventoryFieldDisplay(title, value));
            Body.Add(rules);
            return;
        }
        // Any tab label not handled above gets this empty state.
        Body.Add(new InventoryEmptyState("Keine weiteren Angaben", "Für diesen Bereich liegen keine zusätzlichen fachlichen Angaben vor."));
    }

    /// <summary>
    /// The optional source button is disabled during the request. The finally block re-enables it
    /// on success and on failure, so repeated clicks cannot start a second request meanwhile.
    /// </summary>
    private async Task PrepareFormalSolicitation(Button? source = null)
    {
        try
        {
            if (source is not null) source.IsEnabled = false;
            var result = await operations.PrepareFormalSolicitationAsync(id, Guid.NewGuid());
            // Navigation uses the kind, id and action context returned by the server, which need
            // not be the current resource.
            Navigation.OpenProcurementDetail(result.ResourceKind, result.ResourceId, result.ActionContext);
        }
        catch (Exception ex)
        {
            // For a ProcurementClientException, its error's ReasonCode is shown, with a generic
            // text when it is null. Other exceptions show their own message.
            await Owner().DisplayAlert("Ausschreibung konnte nicht vorbereitet werden", ex is FireDB.Client.Procurement.Errors.ProcurementClientException e ? e.Error.ReasonCode ?? "Serverseitige Prüfung fehlgeschlagen." : ex.Message, "OK");
        }
        finally { if (source is not null) source.IsEnabled = true; }
    }

}
