/*
 * Renders the overview, history and command area of a procurement resource detail view, reading
 * mostly from the resource's dictionary of JSON fields and appending sections to Body in the order
 * they should appear. Command buttons lead to ConfirmAndExecute. It asks for a reason before
 * cancel, reject and return actions, adds an inventory summary before finalize, and hands order
 * placement to RunOrderPlacementAssistant. The assistant makes sure an order document exists,
 * generating one when the template is ready. It then offers transmission channels and records
 * placement only after the user confirms that the order went out externally. Finally it reloads.
 */
using FireDB.Client.Procurement.Api;
using FireDB.Client.Procurement.Repositories;
using FireDB.Client.Procurement.ViewModels;
using FireDB.PIM.Controls;
using FireDB.PIM.Hosting;
using FireDB.Shared.DTOs.Procurement;
using Microsoft.Extensions.DependencyInjection;
using System.Globalization;
using System.Text.Json;

namespace FireDB.PIM.Views;

public sealed partial class ProcurementResourceDetailView : ProcurementViewBase
{
    /// <summary>
    /// Builds four sections in fixed order: base data, approval, requirement lines and next action.
    /// Values come through the local Text helper, so missing or non-string fields display as null.
    /// </summary>
    private void RenderRequirementOverview(ProcurementResourceDto x)
    {
        InventorySection section = new("Grunddaten", "Der fachliche Inhalt des Bedarfs auf einen Blick.");
        section.Fields.Add(new InventoryFieldDisplay("Bedarfsnummer", x.Number));
        // Whitespace-only titles count as missing, so a title of "  " shows the fallback text.
        section.Fields.Add(new InventoryFieldDisplay("Bezeichnung", string.IsNullOrWhiteSpace(x.Title) ? "Ohne Bezeichnung" : x.Title));
        section.Fields.Add(new InventoryFieldDisplay("Status", ProcurementUi.DisplayValue(x.Status)));
        section.Fields.Add(new InventoryFieldDisplay("Erfasst von", Text("requester_display_name")));
        section.Fields.Add(new InventoryFieldDisplay("Anforderer", Text("contact_member_display_name")));
        // A missing CreatedAt yields null. Otherwise "g" gives short date and short time in the
        // current culture.
        section.Fields.Add(new InventoryFieldDisplay("Erfasst am", x.CreatedAt?.LocalDateTime.ToString("g")));
        section.Fields.Add(new InventoryFieldDisplay("Rechtsträger", Text("legal_entity_display_name")));
        section.Fields.Add(new InventoryFieldDisplay("Ortswehr / Organisation", Text("station_display_name")));
        section.Fields.Add(new InventoryFieldDisplay("Begründung", Text("reason")));
        section.Fields.Add(new InventoryFieldDisplay("Gewünschter Termin", Text("desired_date")));
        // Only the key's presence is checked. A present but unparsable value shows as 0,00 €
        // because DecimalValue returns 0, and only a missing key shows the dash. Under a German
        // culture, "1234.5" becomes "1.234,50 € · Brutto".
        string value = x.Fields.TryGetValue("estimated_gross_value", out JsonElement grossValue)
            ? $"{DecimalValue(grossValue):N2} € · Brutto" : "–";
        section.Fields.Add(new InventoryFieldDisplay("Geschätzter Wert", value));
        Body.Add(section);

        InventorySection approvalSection = new("Freigabe", "Manuelle Festlegungen ergänzen Regelwerk und Workflow, sie ersetzen keine Pflicht.");
        // The object check must come first. JsonElement.TryGetProperty, which
        // ApprovalResponsibility uses, throws on elements that are not objects.
        if (x.Fields.TryGetValue("approval_responsibility", out JsonElement responsibility)
            && responsibility.ValueKind == JsonValueKind.Object)
        {
            // The first tuple element is the human-readable determination text, not the raw mode
            // string.
            var (mode, role, availability) = ApprovalResponsibility(responsibility);
            approvalSection.Fields.Add(new InventoryFieldDisplay("Bestimmung", mode));
            approvalSection.Fields.Add(new InventoryFieldDisplay("Freigabeberechtigt", role));
            approvalSection.Fields.Add(new InventoryFieldDisplay("Verfügbarkeit", availability));
        }
        else
        {
            approvalSection.Fields.Add(new InventoryFieldDisplay("Bestimmung", "Noch keine Freigabeverantwortung ermittelt"));
        }
        approvalSection.Fields.Add(new InventoryFieldDisplay("Aktueller Zustand", ProcurementUi.DisplayValue(x.Status)));
        Body.Add(approvalSection);

        InventorySection linesSection = new("Bedarfspositionen", "Artikel aus dem Artikelstamm und frei beschriebene Positionen.");
        if (x.Fields.TryGetValue("lines", out JsonElement lines)
            && lines.ValueKind == JsonValueKind.Array)
        {
            // Each object element becomes one card. Numbers, strings or nulls inside the array are
            // skipped without a placeholder.
            foreach (JsonElement line in lines.EnumerateArray())
            {
                if (line.ValueKind != JsonValueKind.Object) continue;
                string itemTitle = line.TryGetProperty("title", out JsonElement titleValue)
                    && titleValue.ValueKind == JsonValueKind.String ? titleValue.GetString() : "Position";
                // A missing quantity becomes 0. Quantity 3 with unit "Stk" renders as "3,00 Stk"
                // under a German culture, and a missing unit leaves a trailing space.
                decimal quantity = line.TryGetProperty("quantity", out JsonElement quantityValue) ? DecimalValue(quantityValue) : 0m;
                string unit = line.TryGetProperty("unit", out JsonElement unitValue) && unitValue.ValueKind == JsonValueKind.String
                    ? unitValue.GetString() : "";
                linesSection.Fields.Add(Card(new VerticalStackLayout { Spacing = 2, Children =
                {
                    ProcurementViewBase.Text(itemTitle ?? "Position", true),
                    ProcurementViewBase.Text($"{quantity:N2} {unit}")
                }}));
            }
        }
        // The empty state covers several cases: a missing key, a non-array value, an empty array,
        // or an array with no object elements.
        if (linesSection.Fields.Count == 0) linesSection.Fields.Add(new InventoryEmptyState("Keine Positionen", "Für diesen Bedarf wurden keine Positionen projiziert."));
        Body.Add(linesSection);
        // A null or unrecognised next_action falls through to the default "no action" text.
        string action = Text("next_action");
        InventorySection nextActionSection = new("Nächster Schritt", "Der Serverzustand bestimmt die zulässige Aktion.");
        nextActionSection.Fields.Add(new InventoryFieldDisplay("Aktion", action switch
        {
            "submit" => "Bedarf zur Freigabe einreichen",
            "start_case" => "Beschaffungsvorgang starten",
            _ => "Aktuell keine weitere Aktion verfügbar"
        }));
        Body.Add(nextActionSection);

        // Captures the resource and returns null for absent keys and for any non-string JSON
        // value, such as numbers or booleans.
        string? Text(string key) =>
            x.Fields.TryGetValue(key, out JsonElement field) && field.ValueKind == JsonValueKind.String ? field.GetString() : null;
    }
    /// <summary>
    /// Accepts JSON numbers and numeric strings; strings are parsed with invariant culture first,
    /// without group separators, then with the current culture, so "1234.50" is 1234.5 and "12,5"
    /// is 12.5 under a German culture; text that fits neither yields 0.
    /// </summary>
    private static decimal DecimalValue(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out decimal number) ? number
        : value.ValueKind == JsonValueKind.String && (decimal.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number) || decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.CurrentCulture, out number)) ? number : 0m;

    /// <summary>
    /// Any mode other than "Member" or "Role", including a missing one that defaults to
    /// "Automatic", is treated as automatic resolution.
    /// </summary>
    private static (string Mode, string Role, string Availability) ApprovalResponsibility(JsonElement value)
    {
        string mode = Text("mode") ?? "Automatic";
        string resolution = Text("resolutionState");
        string source = Text("source");
        List<string> roles = new();
        if (value.TryGetProperty("roleDisplayNames", out JsonElement roleValues) && roleValues.ValueKind == JsonValueKind.Array)
        {
            // Only non-blank string entries are kept. Other element kinds and whitespace strings
            // are dropped.
            foreach (JsonElement roleValue in roleValues.EnumerateArray())
                if (roleValue.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(roleValue.GetString())) roles.Add(roleValue.GetString()!);
        }
        // The single roleDisplayName is used only as a fallback when the array is missing or
        // yields no usable names.
        if (roles.Count == 0 && !string.IsNullOrWhiteSpace(Text("roleDisplayName"))) roles.Add(Text("roleDisplayName"));
        string member = Text("memberDisplayName");
        // For example, mode "Role" with roles ["A","B"] gives "Rolle: A, B". Mode "Member" without
        // a member name gives "Person: nicht verfügbar".
        string role = mode switch
        {
            "Member" => "Person: " + (member ?? "nicht verfügbar"),
            "Role" => "Rolle: " + (roles.Count > 0 ? string.Join(", ", roles) : "nicht verfügbar"),
            _ => roles.Count > 0 ? "Rolle laut Regelwerk: " + string.Join(", ", roles) : "Freigabeberechtigte Personen gemäß Workflow-Berechtigung"
        };
        // The source field matters only in automatic mode, where "RegulatoryRule" selects the
        // rule-based wording.
        string determination = mode switch
        {
            "Member" => "Explizit ausgewählte Person",
            "Role" => "Explizit ausgewählte Rolle",
            _ => source == "RegulatoryRule" ? "Automatisch gemäß angewendetem Regelwerk" : "Automatisch gemäß Workflow-Berechtigung"
        };
        // The count is 0 when the property is missing, not a number, or outside the Int32 range.
        int count = value.TryGetProperty("eligibleActorCount", out JsonElement countValue) && countValue.ValueKind == JsonValueKind.Number && countValue.TryGetInt32(out int number) ? number : 0;
        // With resolution "Resolved", a count of 1 reads "1 aktuell ausführungsberechtigte Person"
        // and 3 reads "... Personen". A missing or unknown resolution says it is checked on
        // submission.
        string availability = resolution switch
        {
            "Resolved" => $"{count} aktuell ausführungsberechtigte{(count == 1 ? " Person" : " Personen")}",
            "RoleInactive" => "Die vorgesehene Rolle ist inaktiv.",
            "MemberUnavailable" => "Die vorgesehene Person ist nicht verfügbar.",
            "NoEligibleActor" => "Aktuell ist keine Person mit passender Rolle, Zuständigkeit und Berechtigung verfügbar.",
            "NoApprovalRoleConfigured" => "Es ist keine Freigaberolle konfiguriert.",
            _ => "Wird beim Einreichen verbindlich geprüft."
        };
        // The tuple slot named Mode receives the determination text built above.
        return (determination, role, availability);

        // This Text reads properties of the approval object, not the resource's field dictionary.
        string? Text(string key) =>
            value.TryGetProperty(key, out JsonElement item) && item.ValueKind == JsonValueKind.String ? item.GetString() : null;
    }
    /// <summary>
    /// Unlike the local Text helpers, whitespace-only strings also fall back here, as do missing
    /// and non-string values.
    /// </summary>
    private static string DetailText(IReadOnlyDictionary<string, JsonElement> details, string key, string fallback) =>
        details.TryGetValue(key, out JsonElement value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()! : fallback;
    /// <summary>
    /// Returns early in two cases, each with its own empty state. The first is a resource kind that
    /// has no history. The second is a missing or empty timeline.
    /// </summary>
    private void RenderTimeline()
    {
        if (!ProcurementRoutes.TimelineKinds.Contains(kind)) { Body.Add(new InventoryEmptyState("Keine Historie verfügbar", "Für diese Ressourcenfamilie ist keine Historie verfügbar.")); return; }
        if (vm.Timeline is null || vm.Timeline.Items.Count == 0) { Body.Add(new InventoryEmptyState("Keine Ereignisse", "Es liegen keine Historieneinträge vor.")); return; }
        foreach (var entry in vm.Timeline.Items)
        {
            // The actor display name is consulted only when an identity id is present. Without one
            // the entry is attributed to "System", whatever the details say.
            string actor = entry.ActorIdentityId is not null
                ? DetailText(entry.Details, "actorDisplayName", "Bearbeitende Person")
                : "System";
            string sourceKind = DetailText(entry.Details, "sourceKind", ProcurementUi.DisplayValue(entry.AggregateType));
            string sourceReference = DetailText(entry.Details, "sourceReference", "");
            string sourceTitle = DetailText(entry.Details, "sourceTitle", "");
            // The source line joins non-blank parts with " · ". For example, kind "Bedarf",
            // reference "B-1" and no title give "Bedarf · B-1".
            VerticalStackLayout historyStack = new() { Spacing = 3, Children =
            {
                Text(HistoryLabel(entry.EventType), true),
                Text(entry.OccurredAt.LocalDateTime.ToString("g")),
                Text(sourceKind + (string.IsNullOrWhiteSpace(sourceReference) ? "" : " · " + sourceReference) + (string.IsNullOrWhiteSpace(sourceTitle) ? "" : " · " + sourceTitle)),
                Text(actor)
            }};
            string reason = DetailText(entry.Details, "reason", "");
            if (!string.IsNullOrWhiteSpace(reason)) historyStack.Children.Add(Text("Begründung: " + reason));
            // An empty aggregate id gets no source button, since there would be nothing to
            // navigate to.
            if (entry.AggregateId != Guid.Empty)
            {
                Button sourceButton = InventoryVisual.Action("Quelle öffnen");
                // Each handler captures its own entry, because foreach creates a fresh variable
                // per iteration.
                sourceButton.Clicked += (_, _) => OpenTimelineSource(entry.AggregateType, entry.AggregateId);
                historyStack.Children.Add(sourceButton);
            }
            Body.Add(Card(historyStack));
        }
        // Shows a 1-based range. Offset 20 with 10 items and Total 45 gives "21–30 von 45". The
        // empty case returned earlier, so the range never appears inverted.
        Body.Add(Text($"{vm.Timeline.Offset + 1}–{vm.Timeline.Offset + vm.Timeline.Items.Count} von {vm.Timeline.Total}"));
    }
    private void OpenTimelineSource(string aggregateType, Guid aggregateId)
    {
        // Both short and prefixed aggregate names map to the same route for procedures and
        // solicitations. An unknown type yields null, and the click then does nothing.
        string? routeKind = aggregateType switch
        {
            "Requirement" => "requirements",
            "ProcurementCase" => "cases",
            "Specification" => "specifications",
            "Procedure" or "ProcurementProcedure" => "procedures",
            "Solicitation" or "ProcurementSolicitation" => "solicitations",
            "Document" => "documents",
            "RegulatoryDecisionSnapshot" => "regulatory-decisions",
            _ => null
        };
        if (routeKind is not null) Navigation.OpenProcurementDetail(routeKind, aggregateId);
    }
    /// <summary>
    /// Event types not listed fall back to the generic display value. Only the requirement
    /// lifecycle events are matched under both plain and "Procurement"-prefixed names.
    /// </summary>
    private static string HistoryLabel(string value) => value switch
    {
        "RequirementCreated" or "ProcurementRequirementCreated" => "Bedarf angelegt",
        "RequirementUpdated" or "ProcurementRequirementUpdated" => "Bedarf bearbeitet",
        "RequirementLineAdded" or "ProcurementRequirementLineAdded" => "Bedarfsposition hinzugefügt",
        "RequirementLineUpdated" or "ProcurementRequirementLineUpdated" => "Bedarfsposition bearbeitet",
        "RequirementLineRemoved" or "ProcurementRequirementLineRemoved" => "Bedarfsposition entfernt",
        "RequirementSubmitted" or "ProcurementRequirementSubmitted" => "Bedarf zur Freigabe eingereicht",
        "RequirementReturnedForRevision" => "Bedarf zur Überarbeitung zurückgegeben",
        "RequirementApproved" => "Bedarf freigegeben",
        "RequirementRejected" => "Bedarf abgelehnt",
        "ProcurementCaseCreated" => "Beschaffungsakte erstellt",
        "ProcurementCaseUpdated" => "Beschaffungsakte bearbeitet",
        "ProcurementCaseTransitioned" => "Beschaffung begonnen",
        "ProcurementCaseCancelled" => "Beschaffungsakte abgebrochen",
        "ProcurementRequirementAttached" => "Bedarf mit Beschaffungsakte verknüpft",
        "ProcurementRequirementDetached" => "Bedarf aus Beschaffungsakte entfernt",
        "ProcurementSpecificationCreated" => "Spezifikation erstellt",
        "ProcurementSpecificationUpdated" => "Spezifikation bearbeitet",
        "ProcurementSpecificationVersionCreated" => "Neue Spezifikationsversion erstellt",
        "ProcurementSpecificationPublished" => "Spezifikation veröffentlicht",
        "ProcurementProcedureCreated" => "Vergabeverfahren angelegt",
        "ProcurementProcedureStarted" => "Vergabeverfahren gestartet",
        "ProcurementProcedureSoliciting" => "Angebotsphase begonnen",
        "ProcurementProcedureCancelled" => "Vergabeverfahren abgebrochen",
        "ProcurementSolicitationCreated" => "Angebotsanfrage angelegt",
        "ProcurementSolicitationUpdated" => "Angebotsanfrage bearbeitet",
        "ProcurementSolicitationVersionCreated" => "Neue Ausschreibungsfassung erstellt",
        "ProcurementSolicitationIssued" => "Angebotsanfrage ausgegeben",
        "ProcurementSolicitationDistributed" => "Angebotsanfrage an Anbieter übermittelt",
        "PurchaseOrderCreated" => "Bestellung angelegt",
        "PurchaseOrderLineAdded" => "Bestellposition hinzugefügt",
        "RequirementAllocatedToOrder" => "Bedarf der Bestellung zugeordnet",
        "PurchaseOrderSubmitted" => "Bestellung zur Freigabe eingereicht",
        "PurchaseOrderApproved" => "Bestellung freigegeben",
        "PurchaseOrderRejected" => "Bestellung abgelehnt",
        "PurchaseOrderReturnedForRevision" => "Bestellung zur Überarbeitung zurückgegeben",
        "PurchaseOrderPlaced" => "Bestellung ausgelöst",
        _ => ProcurementUi.DisplayValue(value)
    };
    /// <summary>
    /// No buttons appear at all without a RowVersion. Because the buttons are produced lazily, each
    /// enumeration creates new buttons with new handlers.
    /// </summary>
    private IEnumerable<Button> CommandButtons(ProcurementResourceDto x)
    {
        if (!x.RowVersion.HasValue) yield break;
        foreach (string action in Actions(kind, x.Status))
        {
            // Requirements get a specific submit label. Every other kind and action pair uses the
            // generic ActionLabel.
            string label = kind == "requirements" && action == "submit" ? "Zur Freigabe einreichen" : ActionLabel(action);
            Button button = InventoryVisual.HeaderAction(label, action is "start" or "place" or "issue" or "submit" or "approve" or "prepare" or "finalize");
            button.AutomationId = "ProcurementCommand_" + kind + "_" + action;
            // Visibility comes from the authorization check for this kind and action, and a hidden
            // button is also disabled. The busy state is read once when the button is created, so
            // later changes do not update it.
            button.IsVisible = authorization.CanExecute(kind, action); button.IsEnabled = button.IsVisible && !vm.IsBusy;
            button.Clicked += async (_, _) => await ConfirmAndExecute(action); yield return button;
        }
    }
    private async Task ConfirmAndExecute(string action)
    {
        if (vm.IsBusy) return;
        // Only cancel, reject, return and return-for-revision prompt for a reason. Every other
        // action passes a null reason.
        string? reason = action is "cancel" or "reject" or "return" or "return-for-revision"
            ? await Owner().DisplayPromptAsync(ActionLabel(action), "Bitte Grund/Kommentar eingeben:", "Weiter", "Abbrechen", keyboard: Keyboard.Text) : null;
        // Dismissing the prompt (null) or entering only whitespace aborts these four actions
        // before any confirmation.
        if (action is "cancel" or "reject" or "return" or "return-for-revision" && string.IsNullOrWhiteSpace(reason)) return;
        // Prefers the resource number and falls back to its title. Without a resource, the name
        // part of the message is empty.
        string message = "Aktion für " + (vm.Resource?.Number ?? vm.Resource?.Title) + " verbindlich ausführen?";
        if (action == "finalize" && vm.Resource is { } acceptedOrder)
        {
            // Keys are matched case-insensitively by substring, so a key like "asset_location" or
            // "Stock_Delta" is included. The query is lazy and is enumerated again by both Any and
            // Join.
            var assetFields = acceptedOrder.Fields.Where(x => x.Key.Contains("asset", StringComparison.OrdinalIgnoreCase) || x.Key.Contains("stock", StringComparison.OrdinalIgnoreCase) || x.Key.Contains("consumption", StringComparison.OrdinalIgnoreCase) || x.Key.Contains("owner", StringComparison.OrdinalIgnoreCase) || x.Key.Contains("location", StringComparison.OrdinalIgnoreCase)).Select(x => ProcurementUi.FieldLabel(x.Key) + ": " + ProcurementUi.Value(x.Value));
            message += "\n\nAutoritative Inventarbuchung:\n" + (assetFields.Any() ? string.Join("\n", assetFields) : "Keine zusätzliche Buchungszusammenfassung in der Serverprojektion.");
        }
        // Placing an order bypasses the generic confirmation below. The assistant runs its own
        // confirmation and execution flow.
        if (action == "place" && kind == "orders")
        {
            await RunOrderPlacementAssistant();
            return;
        }
        if (!await Owner().DisplayAlert(ActionLabel(action), message, "Ausführen", "Abbrechen")) return;
        // Execution, task refresh and re-render run in that order, so the view redraws only after
        // tasks are refreshed.
        await vm.ExecuteAsync(action, reason); await Navigation.Workspace.RefreshTasksAsync(); Render();
    }

    private async Task RunOrderPlacementAssistant()
    {
        ProcurementResourceDto? order = vm.Resource;
        if (order is null) return;
        // Switches to the documents tab and loads this order's documents before the readiness
        // check, so a later Render shows them.
        tab = "Dokumente"; resourceDocuments = await documentWorkspace.ForResourceAsync("PurchaseOrder", id);
        orderTemplateReadiness = await operations.OrderTemplateReadinessAsync(id);
        ProcurementDocumentVersionDto? document = LatestOrderDocument();
        if (document is null)
        {
            // Both a missing readiness result and Ready == false block generation. The server
            // message is shown when there is one.
            if (orderTemplateReadiness?.Ready != true)
            {
                Render(); await Owner().DisplayAlert("Bestellung noch nicht versandbereit", orderTemplateReadiness?.Message ?? "Für diese Bestellung ist keine verwendbare Bestellvorlage eingerichtet.", "OK");
                return;
            }
            if (!await Owner().DisplayAlert("Bestellung auslösen", "Vor dem Versand muss das freigegebene Bestelldokument unveränderlich erzeugt werden.", "Bestelldokument erstellen", "Abbrechen"))
            { Render(); return; }
            try
            {
                // Passes a new Guid on each attempt, then reloads the documents so the generated
                // version can be picked up.
                await operations.GenerateOrderDocumentAsync(id, Guid.NewGuid());
                resourceDocuments = await documentWorkspace.ForResourceAsync("PurchaseOrder", id);
                document = LatestOrderDocument();
            }
            catch (Exception error)
            {
                // Client exceptions show their ReasonCode, or a generic configuration message when
                // none is given. Other exceptions show their own message.
                Render(); await Owner().DisplayAlert("Bestelldokument konnte nicht erstellt werden", error is FireDB.Client.Procurement.Errors.ProcurementClientException client ? client.Error.ReasonCode ?? "Die fachlichen Voraussetzungen oder die Vorlagenkonfiguration sind unvollständig." : error.Message, "OK");
                return;
            }
        }
        // If no document exists even after generation, the view re-renders and stops without
        // offering transmission.
        if (document is null) { Render(); return; }
        // Supplier name falls back in order: supplier_display_name, then supplier_name, then a
        // generic phrase. Only an absent key triggers the fallback.
        string supplier = FieldValue(order, "supplier_display_name", FieldValue(order, "supplier_name", "ausgewählter Lieferant"));
        string choice = await Owner().DisplayActionSheet("Bestellung an " + supplier + " übermitteln", "Abbrechen", null,
            "E-Mail mit Bestelldokument vorbereiten", "Bestelldokument anzeigen", "Externe Bestellung anderweitig auslösen");
        // The third option continues without opening anything. Cancelling or dismissing the sheet
        // re-renders and stops.
        if (choice == "E-Mail mit Bestelldokument vorbereiten") await PrepareOrderEmail(document, order);
        else if (choice == "Bestelldokument anzeigen") await OpenResourceDocument(document);
        else if (choice != "Externe Bestellung anderweitig auslösen") { Render(); return; }
        // Placement is executed only after this explicit confirmation, with a reason naming the
        // supplier. Declining still reaches the reload below.
        if (await Owner().DisplayAlert("Übermittlung bestätigen", "FireDB versendet die Bestellung nicht automatisch. Bestätigen Sie erst, nachdem die Bestellung im gewählten Lieferantenkanal tatsächlich übermittelt wurde. Danach wird sie verbindlich als ausgelöst geführt.", "Als ausgelöst bestätigen", "Noch nicht"))
        {
            await vm.ExecuteAsync("place", "Extern an " + supplier + " übermittelt");
            await Navigation.Workspace.RefreshTasksAsync();
        }
        // Reloads whether or not placement was confirmed, so the view reflects the current server
        // state.
        await ReloadAsync();
    }
    /// <summary>
    /// Only an absent key uses the fallback. A present JSON null or non-string value is still
    /// formatted by ProcurementUi.Value.
    /// </summary>
    private static string FieldValue(ProcurementResourceDto item, string key, string fallback = "–") =>
        item.Fields.TryGetValue(key, out JsonElement value) ? ProcurementUi.Value(value) : fallback;
}
