/*
 * Turns the solicitation workspace JSON, held in the solicitationWorkspace field, into the detail
 * view for whichever tab is selected. RenderSolicitationWorkspace dispatches on the tab name; each
 * branch appends sections, cards and buttons to Body and returns, and unknown tabs fall through to
 * a generic empty state. Buttons call the operations repository with a fresh Guid per click, and
 * exceptions are routed to ShowErrorAsync. Most follow-up steps go through
 * RunSolicitationActionAsync, ReceiveSolicitationBid, Render or helper pages. FormalDraftState
 * looks for one typed entry among the workspace's regulatory outputs and returns a copy of it.
 */
using FireDB.Client.Procurement.Repositories;
using FireDB.PIM.Controls;
using FireDB.Shared.DTOs.Procurement;
using Microsoft.Maui.Controls;
using System.Text.Json;

namespace FireDB.PIM.Views;

public sealed partial class ProcurementResourceDetailView
{
    /// <summary>
    /// Reads only the cached solicitationWorkspace field, so it must be loaded before rendering.
    /// The selected string must match a tab label exactly, since each branch compares it with == or
    /// a pattern.
    /// </summary>
    private void RenderSolicitationWorkspace(ProcurementResourceDto resource, string selected)
    {
        // A missing workspace, or any JSON kind other than an object, ends rendering with a single
        // empty state instead of throwing on property access.
        if (solicitationWorkspace is not { ValueKind: JsonValueKind.Object } workspace)
        {
            Body.Add(new InventoryEmptyState("Angebotsanfrage nicht verfügbar", "Der operative Arbeitsbereich konnte nicht geladen werden."));
            return;
        }

        var status = S(workspace, "status", resource.Status ?? "Unbekannt");
        var minimumBidders = I(workspace, "minimumBidCount");
        var selectedBidders = I(workspace, "selectedParticipantCount");
        // Only an exact, case-sensitive "OpenPublic" selects the formal tender mode. Every other
        // value, including a missing one, is treated as the selected-bidder request.
        var formal = S(workspace, "participationModel", "") == "OpenPublic";

        if (selected == "Übersicht")
        {
            var distributed = I(workspace, "distributedParticipantCount");
            var received = I(workspace, "receivedBidCount");
            // Picks the next step from status, mode and counters in that order. Example: Draft,
            // not formal, minimum 3, selected 2 gives "Weitere Anbieter auswählen". Issued, not
            // formal, selected 3, distributed 3, received 1 gives "Eingegangene Angebote
            // erfassen". Formal mode skips the counters entirely.
            var nextStep = status.Equals("Draft", StringComparison.OrdinalIgnoreCase)
                ? formal
                    ? "Ausschreibungsentwurf vervollständigen und ausgeben"
                    : selectedBidders < minimumBidders
                        ? "Weitere Anbieter auswählen"
                        : "Angebotsanfrage verbindlich ausgeben"
                : formal
                    ? "Veröffentlichung oder externe Ausgabe nachweisen"
                    : distributed < selectedBidders
                        ? "Versand an die ausgewählten Anbieter nachweisen"
                        : received < distributed
                            ? "Eingegangene Angebote erfassen"
                            : "Angebote im Bereich Angebote weiterbearbeiten";

            var overview = new InventorySection(formal ? "Ausschreibung" : "Angebotsanfrage", formal ? "Versionierter Stand der formalen Ausschreibung." : "Operativer Stand des Lieferantenvergleichs.");
            overview.Fields.Add(new InventoryFieldDisplay("Nummer", S(workspace, "number", resource.Number ?? "–")));
            overview.Fields.Add(new InventoryFieldDisplay("Bezeichnung", S(workspace, "title", resource.Title)));
            overview.Fields.Add(new InventoryFieldDisplay("Vergabeverfahren", S(workspace, "procedureNumber", "–") + " · " + S(workspace, "procedureTitle", "–")));
            overview.Fields.Add(new InventoryFieldDisplay("Beschaffungsakte", S(workspace, "caseNumber", "–")));
            overview.Fields.Add(new InventoryFieldDisplay("Status", ProcurementUi.DisplayValue(status)));
            overview.Fields.Add(new InventoryFieldDisplay("Fassung", I(workspace, "versionNumber").ToString()));
            overview.Fields.Add(new InventoryFieldDisplay("Teilnahmemodell", formal ? "Offenes / öffentliches Verfahren" : "Ausgewählte Anbieter"));
            // Bidder counters only make sense for the selected-bidder model, so formal tenders
            // omit them.
            if (!formal)
            {
                overview.Fields.Add(new InventoryFieldDisplay("Mindestanzahl Anbieter", minimumBidders.ToString()));
                overview.Fields.Add(new InventoryFieldDisplay("Ausgewählte Anbieter", selectedBidders.ToString()));
                // Shown as distributed out of selected, e.g. "2 von 3", matching the comparison
                // used for the next step.
                overview.Fields.Add(new InventoryFieldDisplay("Versendet", $"{distributed} von {selectedBidders}"));
                overview.Fields.Add(new InventoryFieldDisplay("Angebote eingegangen", received.ToString()));
            }
            overview.Fields.Add(new InventoryFieldDisplay("Abgabefrist", S(workspace, "deadline", "–")));
            overview.Fields.Add(new InventoryFieldDisplay("Nächster Schritt", nextStep));
            Body.Add(overview);
            // Edit and issue actions exist only while the status is Draft, compared
            // case-insensitively. Issued formal tenders get publication actions instead.
            if (status.Equals("Draft", StringComparison.OrdinalIgnoreCase))
            {
                // Only a JSON true literal counts. A missing property, false or the string "true"
                // all leave the request not ready.
                var ready = workspace.TryGetProperty("readyToIssue", out var r) && r.ValueKind == JsonValueKind.True;
                // The row version is captured at render time and sent with the issue call, so a
                // click issues against the version the user saw.
                var solicitationRowVersion = I(workspace, "rowVersion");
                var editRequirements = InventoryVisual.Action(formal ? "Mindestanforderungen bearbeiten" : "Angebotsanfrage bearbeiten", false);
                editRequirements.Clicked += async (_, _) =>
                {
                    // Reads the field at click time rather than the captured workspace. If the
                    // formal tender already carries a regulatoryPromotion, editing moves to the
                    // requirements tab instead of opening the draft editor.
                    var promoted = formal && solicitationWorkspace is { } promotedState
                        && promotedState.TryGetProperty("formalTender", out var promotedTender)
                        && promotedTender.TryGetProperty("regulatoryPromotion", out _);
                    if (promoted) { tab = "Mindestanforderungen"; formalSection = "Frist & Kontakt"; Render(); } else await EditSolicitationDraft(workspace);
                };
                Body.Add(editRequirements);
                var issue = InventoryVisual.Action(formal ? "Ausschreibung verbindlich ausgeben" : "Angebotsanfrage ausgeben", true);
                // Both conditions are required: the server's readiness flag and a positive row
                // version.
                issue.IsEnabled = ready && solicitationRowVersion > 0;
                // Each click sends a new Guid, so a repeated click produces a separate request
                // identifier.
                issue.Clicked += async (_, _) => { try { await RunSolicitationActionAsync(() => operations.IssueSolicitationAsync(resource.ResourceId, solicitationRowVersion, Guid.NewGuid()), "Angebotsanfrage wurde ausgegeben."); } catch (Exception ex) { await ShowErrorAsync(ex); } };
                Body.Add(issue);
                // Blockers are listed only while not ready, one empty state per array element. A
                // JSON null element falls back to the generic text.
                if (!ready && workspace.TryGetProperty("issueBlockers", out var blockers) && blockers.ValueKind == JsonValueKind.Array)
                {
                    foreach (var blocker in blockers.EnumerateArray()) Body.Add(new InventoryEmptyState("Noch nicht ausgabebereit", blocker.GetString() ?? "Eine Voraussetzung fehlt."));
                }
            }
            else if (formal && status.Equals("Issued", StringComparison.OrdinalIgnoreCase))
                RenderFormalPublicationActions(workspace);
            // Returning here keeps the overview from also receiving the fallback empty state at
            // the end.
            return;
        }

        if (selected == "Anbieter")
        {
            // The heading quotes the minimum count even when the participants array is absent.
            var section = new InventorySection("Ausgewählte Anbieter", $"Mindestens {minimumBidders} Anbieter sind für diesen Vorgang erforderlich.");
            if (workspace.TryGetProperty("participants", out var participants) && participants.ValueKind == JsonValueKind.Array)
            {
                foreach (var participant in participants.EnumerateArray())
                {
                    var name = participant.TryGetProperty("displayName", out var n) ? n.GetString() ?? "Anbieter" : "Anbieter";
                    var org = participant.TryGetProperty("organizationName", out var o) ? o.GetString() : null;
                    var email = participant.TryGetProperty("email", out var e) ? e.GetString() : null;
                    // An unparsable or missing participantId becomes Guid.Empty, which later
                    // suppresses the email, distribution and capture buttons for that card.
                    var participantId = participant.TryGetProperty("participantId", out var p) && Guid.TryParse(p.GetString(), out var id) ? id : Guid.Empty;
                    var distributed = participant.TryGetProperty("distributed", out var d) && d.ValueKind == JsonValueKind.True;
                    var bidId = participant.TryGetProperty("bidId", out var b) && Guid.TryParse(b.GetString(), out var parsedBidId) ? parsedBidId : Guid.Empty;
                    var bidNumber = participant.TryGetProperty("bidNumber", out var bn) ? bn.GetString() : null;
                    // A registered bid takes precedence over distribution: a participant with a
                    // bid shows the bid number even though it was also distributed.
                    var state = bidId != Guid.Empty ? "Angebot eingegangen · " + bidNumber : distributed ? "Versendet · Angebot ausstehend" : "Noch nicht versendet";
                    var stack = new VerticalStackLayout { Spacing = 3 };
                    stack.Children.Add(Text(name, true));
                    // Organization and email are joined with a separator, and blank values are
                    // dropped, so an empty pair yields an empty line.
                    stack.Children.Add(Text(string.Join(" · ", new[] { org, email }.Where(v => !string.IsNullOrWhiteSpace(v)))));
                    stack.Children.Add(Text(state, true));
                    // With a bid, the only action is opening it in the bids area. Distribution and
                    // capture buttons appear only for issued requests without a bid.
                    if (bidId != Guid.Empty)
                    {
                        var registered = InventoryVisual.Action("Angebot öffnen");
                        registered.Clicked += async (_, _) =>
                        {
                            try
                            {
                                Navigation.OpenProcurementDetail("bids", bidId);
                            }
                            catch (Exception ex) { await ShowErrorAsync(ex); }
                        };
                        stack.Add(registered);
                    }
                    else if (status.Equals("Issued", StringComparison.OrdinalIgnoreCase) && participantId != Guid.Empty)
                    {
                        // Preparing an email does not record distribution. The separate button
                        // records it with channel "Email" and null for the remaining fields, so
                        // users must take both steps.
                        if (!distributed)
                        {
                            var emailButton = InventoryVisual.Action("E-Mail vorbereiten");
                            emailButton.Clicked += async (_, _) => { try { await PrepareSolicitationEmail(workspace, participantId, name, email ?? ""); } catch (Exception ex) { await ShowErrorAsync(ex); } };
                            stack.Add(emailButton);
                            var sent = InventoryVisual.Action("Als versendet markieren");
                            sent.Clicked += async (_, _) =>
                            {
                                try { await RunSolicitationActionAsync(() => operations.MarkSolicitationDistributedAsync(resource.ResourceId, new SolicitationDistributionDto(participantId, "Email", null, null), Guid.NewGuid()), "Versand wurde dokumentiert."); }
                                catch (Exception ex) { await ShowErrorAsync(ex); }
                            };
                            stack.Add(sent);
                        }
                        else
                        {
                            // Once distributed, the card offers only bid capture. A successful
                            // capture gives the participant a bidId, which switches the card to
                            // the open-bid state.
                            var capture = InventoryVisual.Action("Angebot erfassen", true);
                            capture.Clicked += async (_, _) =>
                            {
                                // ReceiveSolicitationBid shows its own alert on failure.
                                await ReceiveSolicitationBid(resource, participantId, name);
                            };
                            stack.Add(capture);
                        }
                    }
                    section.Fields.Add(Card(stack));
                }
            }
            // Based on the workspace counter, not on how many participant cards were rendered.
            if (selectedBidders == 0) section.Fields.Add(new InventoryEmptyState("Noch keine Anbieter ausgewählt", "Fügen Sie einen vorhandenen Lieferanten hinzu oder erfassen Sie einen externen Marktteilnehmer."));
            Body.Add(section);
            // Adding bidders is allowed only in Draft.
            if (status.Equals("Draft", StringComparison.OrdinalIgnoreCase))
            {
                var add = InventoryVisual.Action("Vorhandenen Lieferanten hinzufügen", true);
                // Each button gets its own ResourceDetailPage instance carrying this view, the
                // workspace, the mode and the resource, and the click is bound to that instance's
                // method.
                add.Clicked += new ResourceDetailPage { view = this, workspace = workspace, formal = formal, resource = resource }.AddSupplier;
                Body.Add(add);
                var external = InventoryVisual.Action("Weiteren Anbieter erfassen", true);
                external.Clicked += new ResourceDetailPage { view = this, workspace = workspace, formal = formal, resource = resource }.AddSearchSupplier;
                Body.Add(external);
            }
            return;
        }

        // Three tab labels share this content view. Which label is shown depends on the mode,
        // while the section heading stays the same.
        if (selected is "Anfrageinhalt" or "Ausschreibungsinhalt" or "Ausschreibungsunterlagen")
        {
            var content = new InventorySection("Anfrageinhalt", "Vollständiger Leistungsgegenstand aus Bedarf, Positionen und verbindlicher Spezifikationsentscheidung.");
            content.Fields.Add(new InventoryFieldDisplay("Bezeichnung", S(workspace, "title", resource.Title)));
            content.Fields.Add(new InventoryFieldDisplay("Beschreibung", S(workspace, "description", "–")));
            content.Fields.Add(new InventoryFieldDisplay("Angebotsfrist", S(workspace, "deadline", "–")));
            if (workspace.TryGetProperty("requirements", out var reqs) && reqs.ValueKind == JsonValueKind.Array)
            {
                foreach (var requirement in reqs.EnumerateArray())
                {
                    // A missing property renders as "–" instead of failing. Other values are
                    // formatted through ProcurementUi.Value.
                    static string V(JsonElement element, string name) => element.TryGetProperty(name, out var value) ? ProcurementUi.Value(value) : "–";
                    var card = new VerticalStackLayout { Spacing = 3 };
                    card.Children.Add(Text($"{V(requirement, "number")} · {V(requirement, "title")}", true));
                    card.Children.Add(Text("Begründung: " + V(requirement, "reason")));
                    card.Children.Add(Text($"Priorität: {V(requirement, "priority")} · Wunschdatum: {V(requirement, "desiredDate")}"));
                    content.Fields.Add(Card(card));
                }
            }
            Body.Add(content);
            var lines = new InventorySection("Bedarfspositionen", "Unveränderte fachliche Projektion der Positionen des ursprünglichen Bedarfs.");
            if (workspace.TryGetProperty("requirementLines", out var sourceLines) && sourceLines.ValueKind == JsonValueKind.Array)
            {
                foreach (var line in sourceLines.EnumerateArray())
                {
                    // Captures the current line, so each card reads its own element.
                    string V(string name) => line.TryGetProperty(name, out var value) ? ProcurementUi.Value(value) : "–";
                    var characteristics = V("characteristics");
                    var card = new VerticalStackLayout { Spacing = 3 };
                    card.Children.Add(Text($"{V("lineNumber")}. {V("title")}", true));
                    card.Children.Add(Text(V("description")));
                    card.Children.Add(Text($"Menge: {V("quantity")} {V("unit")} · Geschätzter Bruttowert: {V("estimatedGrossValue")}"));
                    card.Children.Add(Text($"Merkmale: {characteristics}"));
                    lines.Fields.Add(Card(card));
                }
            }
            // Checked after the loop, so both a missing array and an empty array show the empty
            // state.
            if (lines.Fields.Count == 0) lines.Fields.Add(new InventoryEmptyState("Keine Positionen", "Der verknüpfte Bedarf enthält keine Positionen."));
            Body.Add(lines);
            var specifications = new InventorySection("Spezifikationen", "Verbindliche Spezifikation oder ausdrücklich dokumentierte Ausnahme.");
            if (workspace.TryGetProperty("specifications", out var specs) && specs.ValueKind == JsonValueKind.Array)
            {
                foreach (var specification in specs.EnumerateArray())
                {
                    var title = specification.TryGetProperty("title", out var t) ? t.GetString() ?? "Spezifikation" : "Spezifikation";
                    var purpose = specification.TryGetProperty("purpose", out var p) ? p.GetString() : null;
                    var card = new VerticalStackLayout { Spacing = 3 };
                    card.Children.Add(Text(title, true));
                    card.Children.Add(Text(purpose ?? "–"));
                    if (specification.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                        foreach (var item in items.EnumerateArray())
                        {
                            static string V(JsonElement element, string name) => element.TryGetProperty(name, out var value) ? ProcurementUi.Value(value) : "–";
                            card.Children.Add(Text($"• {V(item, "name")}: {V(item, "requirementValue")} {V(item, "unit")} – {V(item, "description")}"));
                        }
                    specifications.Fields.Add(Card(card));
                }
            }
            // The exemption reason is added before the count check, so a reason alone is enough to
            // avoid the missing-decision warning.
            var missingSpecification = S(workspace, "specificationNotRequiredReason", "");
            if (!string.IsNullOrWhiteSpace(missingSpecification)) specifications.Fields.Add(new InventoryFieldDisplay("Keine Spezifikation erforderlich – Begründung", missingSpecification));
            // Empty only when there are no specification cards and no reason.
            if (specifications.Fields.Count == 0) specifications.Fields.Add(new InventoryEmptyState("Spezifikationsentscheidung fehlt", "Vor Ausgabe der Angebotsanfrage muss eine Spezifikation oder eine begründete Ausnahme vorliegen."));
            Body.Add(specifications);
            return;
        }

        // The formal-only tabs are matched only in formal mode. In selected-bidder mode these
        // labels fall through to the generic empty state.
        if (formal && selected == "Mindestanforderungen")
        {
            RenderFormalRequirements(workspace);
            return;
        }

        if (formal && selected == "Standardtexte")
        {
            Body.Add(new InventorySection("Gesetzliche und lokale Standardtexte – Work in Progress", "Der spätere zentrale Standardtext-Katalog stellt versionierte Bundes-, Landes- und lokale Texte bereit. Dieser Bereich ist bewusst noch nicht editierbar und blockiert die aktuelle Ausschreibung nicht."));
            return;
        }

        if (formal && selected == "Veröffentlichung")
        {
            // Publication actions need status Issued. Any other status gets a hint instead.
            if (status.Equals("Issued", StringComparison.OrdinalIgnoreCase)) RenderFormalPublicationActions(workspace);
            else Body.Add(new InventoryEmptyState("Noch nicht ausgabebereit", "Die Ausschreibungsmappe muss zunächst vollständig geprüft und verbindlich ausgegeben werden."));
            return;
        }

        if (selected == "Geltende Vorgaben")
        {
            var section = new InventorySection("Geltende Vorgaben", "Serverseitig aufgelöste Regeln für diese Angebotsanfrage.");
            section.Fields.Add(new InventoryFieldDisplay("Mindestanzahl Anbieter", minimumBidders.ToString()));
            // Met when the selected count reaches the minimum, e.g. 3 of 3 is met and 2 of 3 is
            // not.
            section.Fields.Add(new InventoryFieldDisplay("Erfüllung", selectedBidders >= minimumBidders ? "Erfüllt" : "Noch nicht erfüllt"));
            section.Fields.Add(new InventoryFieldDisplay("Quelle", "Versionierter Regulatory Decision Snapshot der Beschaffungsakte"));
            Body.Add(section);
            return;
        }

        if (selected == "Dokumente")
        {
            var documents = new InventorySection("Angebotsdokumente erfassen", "Ein eingegangenes Angebotsdokument wird sicher gespeichert, dem Anbieter zugeordnet und unmittelbar als versiegeltes Angebot im Bereich „Angebote“ registriert.");
            if (workspace.TryGetProperty("participants", out var participants) && participants.ValueKind == JsonValueKind.Array)
            {
                foreach (var participant in participants.EnumerateArray())
                {
                    var distributed = participant.TryGetProperty("distributed", out var d) && d.ValueKind == JsonValueKind.True;
                    // Any string bidId counts as an existing bid here, parsable or not. This
                    // differs from the Anbieter tab, which requires a parsable Guid.
                    var hasBid = participant.TryGetProperty("bidId", out var bid) && bid.ValueKind == JsonValueKind.String;
                    var participantId = participant.TryGetProperty("participantId", out var id) && Guid.TryParse(id.GetString(), out var parsed) ? parsed : Guid.Empty;
                    var name = participant.TryGetProperty("displayName", out var n) ? n.GetString() ?? "Anbieter" : "Anbieter";
                    // Only distributed participants without a bid and with a usable id get a
                    // capture button.
                    if (!distributed || hasBid || participantId == Guid.Empty) continue;
                    var register = InventoryVisual.Action("Angebot von " + name + " erfassen", true);
                    register.Clicked += async (_, _) =>
                    {
                        // Failures are left to ReceiveSolicitationBid, as in the Anbieter tab.
                        await ReceiveSolicitationBid(resource, participantId, name);
                    };
                    documents.Fields.Add(register);
                }
            }
            // Shown when no participant qualified, including when the participants array is
            // absent.
            if (documents.Fields.Count == 0) documents.Fields.Add(new InventoryEmptyState("Kein offener Angebotseingang", "Angebote können erfasst werden, sobald die Anfrage an einen Anbieter als versendet markiert wurde."));
            Body.Add(documents);
            // The resource's general documents are rendered after the bid-capture section.
            RenderResourceDocuments(resource);
            return;
        }

        // Reached for any tab label not matched above.
        Body.Add(new InventoryEmptyState("Keine Projektion verfügbar", "Für diesen Bereich liegen derzeit keine weiteren operativen Angaben vor."));
    }

    /// <summary>
    /// Returns the first regulatory output whose type is FormalTenderDraftState. It returns null
    /// when the outputs are missing, are not an array, or contain no match.
    /// </summary>
    private JsonElement? FormalDraftState(JsonElement workspace)
    {
        if (!workspace.TryGetProperty("regulatoryOutputs", out var outputs) || outputs.ValueKind != JsonValueKind.Array) return null;
        foreach (var output in outputs.EnumerateArray())
        {
            // Clone gives an element that stays usable independently of the document the workspace
            // was parsed from.
            if (output.TryGetProperty("type", out var type) && type.GetString() == "FormalTenderDraftState") return output.Clone();
        }

        return null;
    }
}
