/*
 * Turns a procurement case's server process projection into stacked sections in the view's Body: a
 * header, one button per stage, next-step actions, blockers, outcome and readiness data,
 * applicable controls, the stored path decision and related resources. Action buttons lead to
 * decision dialogs, prompts or commands on the caseProcess and operations services, passing the
 * view's id. After a decision, the view reloads and the workspace task list is refreshed.
 * OpenResource sends each resource target to the asset, stock or generic procurement detail
 * screen. StageLabel and StageStatus turn server keys into display text and return unknown keys
 * unchanged.
 */
using FireDB.Client.Procurement.ViewModels;
using FireDB.Client.Procurement.Repositories;
using FireDB.PIM.Controls;
using FireDB.PIM.Hosting;
using FireDB.Shared.DTOs.Procurement;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using View = Microsoft.Maui.Controls.View;

namespace FireDB.PIM.Views;

public sealed partial class ProcurementResourceDetailView : ProcurementViewBase
{
    /// <summary>
    /// Appends sections to Body in a fixed order, so the screen reads top to bottom in the same
    /// order as these steps; it adds to Body and does not clear it.
    /// </summary>
    private void RenderCaseProcess(ProcurementCaseDetailViewModel caseVm)
    {
        var p = caseVm.Process;
        // Without a projection only the empty state is shown, and every later section is skipped.
        if (p is null) { Body.Add(new InventoryEmptyState("Keine Prozessprojektion", "Die serverseitige Prozessübersicht ist nicht verfügbar.")); return; }
        // current is null when no stage matches CurrentStage; the header then passes the raw
        // CurrentStage to StageLabel, so the text is the same either way.
        var current = p.Stages.FirstOrDefault(x => x.StageKey == p.CurrentStage);
        var header = new InventorySection("Prozessübersicht", $"Aktuelle Stufe: {StageLabel(current?.StageKey ?? p.CurrentStage)} · {p.CompletionPercentage}%");
        header.Fields.Add(new InventoryFieldDisplay("Vorgang", $"{p.CaseNumber} · {p.Title}"));
        header.Fields.Add(new InventoryFieldDisplay("Gesamtstatus", p.OverallStatus));
        // Converted to local time and shown with the short "g" date/time pattern of the current
        // culture.
        header.Fields.Add(new InventoryFieldDisplay("Aktualisiert", p.LastUpdated.LocalDateTime.ToString("g")));
        Body.Add(header);
        // Column direction with wrapping stacks the stage buttons vertically and moves them into
        // another column if the height runs out.
        var flow = new FlexLayout { Direction = FlexDirection.Column, Wrap = FlexWrap.Wrap, JustifyContent = FlexJustify.Start, AlignItems = FlexAlignItems.Center };
        foreach (var stage in p.Stages)
        {
            // isCurrent decides both the "▶ " prefix and the thicker, differently coloured border.
            bool isCurrent = stage.StageKey == p.CurrentStage;
            // Each server status has its own background; both completed variants share one colour,
            // and any status not listed gets the default.
            string color = stage.Status switch
            {
                "Completed" or "CompletedNotRequired" => "#15803D",
                "Ready" => "#1D4ED8",
                "InProgress" => "#B45309",
                "Blocked" => "#B91C1C",
                "BlockedByPredecessor" => "#7F1D1D",
                "CompletedOnHold" => "#C2410C",
                "NotApplicable" => "#4B5563",
                _ => "#64748B"
            };
            // Only the specification stage replaces the generic text, and only for Blocked and
            // InProgress; every other pair goes through StageStatus.
            string label = stage.StageKey == "specification" && stage.Status == "Blocked"
                ? "Noch nicht vollständig"
                : stage.StageKey == "specification" && stage.Status == "InProgress"
                    ? "Vorbereitet"
                    : StageStatus(stage.Status);
            // Two-line text: for example, a current "bids" stage with status InProgress reads "▶
            // Angebote" over "In Bearbeitung".
            var button = InventoryVisual.Action($"{(isCurrent ? "▶ " : "")}{StageLabel(stage.StageKey)}\n{label}", false, false);
            button.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(color);
            button.TextColor = Colors.White;
            button.BorderColor = isCurrent ? Microsoft.Maui.Graphics.Color.FromArgb("#111827") : Microsoft.Maui.Graphics.Color.FromArgb("#6B4F2A");
            button.BorderWidth = isCurrent ? 3 : 1;
            button.FontAttributes = FontAttributes.Bold;
            button.WidthRequest = 155; button.HeightRequest = 62;
            // Every stage button is enabled; a stage that is not "documents" and has no
            // PrimaryResource gets no handler, so clicking it does nothing.
            button.IsEnabled = true;
            // The documents stage always shows this notice and never navigates, even if it has a
            // PrimaryResource.
            if (stage.StageKey == "documents")
                button.Clicked += async (_, _) => await Owner().DisplayAlert("Vorgaben & Pflichtdokumente", "Kontrollierte Unterlagen werden im zugeordneten Ressourcenvertrag bereitgestellt. Die Phase bleibt sichtbar; die Wissensressource bleibt stabil erhalten.", "OK");
            else if (stage.PrimaryResource is not null) button.Clicked += (_, _) => OpenResource(stage.PrimaryResource);
            flow.Add(button);
        }
        Body.Add(flow);

        // The subtitle depends only on whether the server projected any next actions.
        var actions = new InventorySection("Nächster Schritt", p.NextActions.Count == 0 ? "Der Server projiziert aktuell keine weitere Aktion." : "Fachliche Führung; keine Aktion wird automatisch ausgeführt.");
        // With no actions, the status field reads blocked when blockers exist and otherwise says
        // nothing needs doing.
        if (p.NextActions.Count == 0) actions.Fields.Add(new InventoryFieldDisplay("Status", p.Blockers.Count > 0 ? "Blockiert" : "Kein Handlungsbedarf"));
        foreach (var a in p.NextActions)
        {
            // Each known ActionKey gets its own handler, and its button is enabled by a.Available.
            // The four "prepare-…" keys all go to StartPathHandoff with the key. Any other key
            // becomes a navigation button that is enabled only when it has a Target and is
            // Available, and it is wired only when Target is set.
            if (a.ActionKey == "apply-regulatory-requirements")
            {
                var apply = InventoryVisual.Action("Pflichtdokumente vervollständigen", true, false);
                apply.IsEnabled = a.Available;
                apply.Clicked += async (_, _) =>
                {
                    // A new Guid is passed on every click. Reload and task refresh run whatever
                    // RunCommandAsync returns, while the evaluate-regulatory branch reloads only
                    // when it returns true.
                    await RunCommandAsync("Pflichtdokumente konnten nicht vervollständigt werden", () => caseProcess.ApplyRegulatoryRequirementsAsync(id, Guid.NewGuid()));
                    await ReloadAsync();
                    await Navigation.Workspace.RefreshTasksAsync();
                };
                actions.Fields.Add(apply);
            }
            else if (a.ActionKey == "select-procurement-path")
            { var button = InventoryVisual.Action(a.Label, true, false); button.IsEnabled = a.Available; button.Clicked += async (_, _) => await DecideProcurementPath(); actions.Fields.Add(button); }
            else if (a.ActionKey == "decide-procurement-authorization")
            { var button = InventoryVisual.Action(a.Label, true, false); button.IsEnabled = a.Available; button.Clicked += async (_, _) => await DecideProcurementAuthorization(); actions.Fields.Add(button); }
            else if (a.ActionKey == "evaluate-regulatory")
            { var button = InventoryVisual.Action(a.Label, true, false); button.IsEnabled = a.Available; button.Clicked += async (_, _) => { if (await RunCommandAsync("Regelwerk konnte nicht ausgewertet werden", () => caseProcess.EvaluateRegulatoryAsync(id, Guid.NewGuid()))) await ReloadAsync(); }; actions.Fields.Add(button); }
            else if (a.ActionKey == "decide-finance")
            { var button = InventoryVisual.Action(a.Label, true, false); button.IsEnabled = a.Available; button.Clicked += async (_, _) => await DecideFinance(); actions.Fields.Add(button); }
            else if (a.ActionKey == "decide-exception")
            { var button = InventoryVisual.Action(a.Label, true, false); button.IsEnabled = a.Available; button.Clicked += async (_, _) => await DecideException(); actions.Fields.Add(button); }
            else if (a.ActionKey is "prepare-order" or "prepare-rfq" or "prepare-procedure" or "prepare-formal-solicitation")
            { var button = InventoryVisual.Action(a.Label, true, false); button.IsEnabled = a.Available; button.Clicked += async (_, _) => await StartPathHandoff(a.ActionKey); actions.Fields.Add(button); }
            else
            { var x = a; var button = InventoryVisual.Action(x.Label, x.Available, false); button.IsEnabled = x.Target is not null && x.Available; if (x.Target is not null) button.Clicked += (_, _) => OpenResource(x.Target!); actions.Fields.Add(button); }
            // The reason follows the action's button for every key, unknown ones included,
            // whenever it is not blank.
            if (!string.IsNullOrWhiteSpace(a.Reason)) actions.Fields.Add(new InventoryFieldDisplay("Hinweis", a.Reason));
        }
        Body.Add(actions);
        // The blocker section exists only when there is at least one blocker.
        if (p.Blockers.Count > 0)
        {
            var blockers = new InventorySection("Warum geht es nicht weiter?", "Konkrete serverseitig projizierte Gates und Konflikte");
            foreach (var b in p.Blockers)
            {
                var row = new VerticalStackLayout { Spacing = 3 };
                // Each card stacks the title in bold, the explanation, then the classification
                // text in bold.
                row.Children.Add(Text(b.Title, true)); row.Children.Add(Text(b.Explanation, false)); row.Children.Add(Text(BlockerClassification(b), true));
                var card = Card(row);
                // A tap opens the covering phase only for blockers that carry a Resolution; other
                // cards do not react to taps.
                if (b.Resolution is not null) card.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => CaseProcessWorkspace.OpenCoveringPhase(Navigation, this.vm, b.Resolution)) });
                blockers.Fields.Add(card);
            }
            Body.Add(blockers);
        }
        var outcome = new InventorySection("Ergebnis & Abschlussbereitschaft", "Mengen und Inventarergebnis aus der autoritativen Prozessprojektion");
        // Each property of a JSON object becomes one labelled field; any other ValueKind, such as
        // Undefined or Null, adds nothing. Outcome and readiness fields land in the same section,
        // outcome first.
        if (p.OutcomeSummary.ValueKind == JsonValueKind.Object)
            foreach (var f in p.OutcomeSummary.EnumerateObject()) outcome.Fields.Add(new InventoryFieldDisplay(ProcurementUi.FieldLabel(f.Name), ProcurementUi.Value(f.Value)));
        if (p.CompletionReadiness.ValueKind == JsonValueKind.Object)
            foreach (var f in p.CompletionReadiness.EnumerateObject()) outcome.Fields.Add(new InventoryFieldDisplay(ProcurementUi.FieldLabel(f.Name), ProcurementUi.Value(f.Value)));
        Body.Add(outcome);
        var controls = new InventorySection("Geltende Vorgaben", "Fachlich getrennte Steuerung von Beschaffungsweg, Beschaffungsfreigabe, Finanzierung, Ausnahmen und Dokumentpflichten.");
        // Controls and the regulatory summary share one section, controls first, with the same
        // rule that only JSON objects add fields.
        if (p.Phase3Controls.ValueKind == JsonValueKind.Object)
            foreach (var f in p.Phase3Controls.EnumerateObject()) controls.Fields.Add(new InventoryFieldDisplay(ProcurementUi.FieldLabel(f.Name), ProcurementUi.Value(f.Value)));
        if (p.RegulatorySummary.ValueKind == JsonValueKind.Object)
            foreach (var f in p.RegulatorySummary.EnumerateObject()) controls.Fields.Add(new InventoryFieldDisplay(ProcurementUi.FieldLabel(f.Name), ProcurementUi.Value(f.Value)));
        Body.Add(controls);
        // Shown only when a path decision exists and is a JSON object.
        if (p.PathDecision is { } decision && decision.ValueKind == JsonValueKind.Object)
        {
            var decisionSection = new InventorySection("Festgelegter Beschaffungsweg", "Unveränderlich gespeicherte Entscheidung.");
            // GetProperty throws if "pathFamily" is missing. Known families get fixed wording; any
            // other string is shown as-is, and JSON null is shown as empty text.
            decisionSection.Fields.Add(new InventoryFieldDisplay("Beschaffungsweg", decision.GetProperty("pathFamily").GetString() switch { "Direct" => "Direktbeschaffung", "Rfq" => "Angebotsanfrage / Angebotsvergleich", "Formal" => "Formales Vergabeverfahren", var value => value ?? "" }));
            // decidedAt is optional; without it the section holds only the path.
            if (decision.TryGetProperty("decidedAt", out var decidedAt)) decisionSection.Fields.Add(new InventoryFieldDisplay("Entschieden", ProcurementUi.Value(decidedAt)));
            Body.Add(decisionSection);
        }
        // Each related resource becomes a button that navigates through OpenResource.
        if (p.RelatedResources.Count > 0)
        {
            var related = new InventorySection("Verknüpfte Fachobjekte", "Vorwärts- und Rückwärtsnavigation über vorhandene Ressourcenverträge");
            foreach (var target in p.RelatedResources) { var button = InventoryVisual.Action($"{ProcurementUi.Label(target.ResourceKind)} · {target.Label}", false, false); button.Clicked += (_, _) => OpenResource(target); related.Fields.Add(button); }
            Body.Add(related);
        }
    }
    /// <summary>
    /// Reload and task refresh follow the dialog whether or not it recorded a decision.
    /// </summary>
    private async Task DecideProcurementPath()
    {
        await ProcurementPathDecisionDialog.ShowAsync(Owner(), caseProcess, id);
        await ReloadAsync(); await Navigation.Workspace.RefreshTasksAsync();
    }
    private async Task DecideProcurementAuthorization()
    {
        await ProcurementAuthorizationDecisionDialog.ShowAsync(Owner(), caseProcess, id);
        await ReloadAsync();
        await Navigation.Workspace.RefreshTasksAsync();
    }
    private async Task DecideFinance()
    {
        // The finance mode is read from a fresh path request, not from the loaded projection. A
        // single requirement with Mode "External" switches to the external branch.
        var readiness = await caseProcess.GetPathAsync(id);
        bool external = readiness.Finance.Requirements.Any(x => x.Mode == "External");
        // Evidence always records its source; the external branch adds the authority, the
        // reference and a timestamp.
        var evidence = new Dictionary<string, object?> { ["source"] = "PIM finance workspace" };
        if (external)
        {
            var authority = await Owner().DisplayPromptAsync("Finanzierung prüfen", "Verantwortliche Stelle:", "Weiter", "Abbrechen");
            // A blank or cancelled prompt ends the method before anything is sent and without
            // reloading.
            if (string.IsNullOrWhiteSpace(authority)) return;
            var reference = await Owner().DisplayPromptAsync("Finanzierung prüfen", "Nachweis-/Vorgangsreferenz:", "Bestätigen", "Abbrechen");
            if (string.IsNullOrWhiteSpace(reference)) return;
            evidence["authorityOfRecord"] = authority.Trim();
            evidence["reference"] = reference.Trim();
            // "O" gives a round-trip ISO 8601 string in UTC.
            evidence["confirmedAt"] = DateTimeOffset.UtcNow.ToString("O");
        }
        else if (!await Owner().DisplayAlert("Finanzierung bestätigen", "Soll die Finanzierung für diesen Beschaffungsvorgang bestätigt werden?", "Bestätigen", "Abbrechen")) return;
        // External cases send "ExternalConfirmed", all others "Approved"; the reason stays null,
        // and a new Guid is passed per call.
        await caseProcess.DecideFinanceAsync(id, new ProcurementControlDecisionRequestDto(external ? "ExternalConfirmed" : "Approved", null, evidence), Guid.NewGuid());
        await ReloadAsync();
        await Navigation.Workspace.RefreshTasksAsync();
    }
    private async Task DecideException()
    {
        // A justification is required: a blank or cancelled prompt ends the method with nothing
        // sent.
        var justification = await Owner().DisplayPromptAsync("Ausnahme prüfen", "Begründung der Ausnahmefreigabe:", "Freigeben", "Abbrechen");
        if (string.IsNullOrWhiteSpace(justification)) return;
        // The justification is sent untrimmed as the reason, together with a source-only evidence
        // dictionary.
        await caseProcess.DecideExceptionAsync(id, new ProcurementControlDecisionRequestDto("Approved", justification, new Dictionary<string, object?> { ["source"] = "PIM exception workspace" }), Guid.NewGuid());
        await ReloadAsync();
        await Navigation.Workspace.RefreshTasksAsync();
    }
    private async Task StartPathHandoff(string action)
    {
        // Every handoff, including the order and formal-solicitation branches that never use
        // pathDecisionId, needs a case view model and a stored decision whose "pathDecisionId"
        // parses as a Guid; otherwise the click silently does nothing.
        if (vm is not ProcurementCaseDetailViewModel caseVm
            || caseVm.Process?.PathDecision is not { ValueKind: JsonValueKind.Object } decision
            || !decision.TryGetProperty("pathDecisionId", out var decisionIdValue)
            || !Guid.TryParse(decisionIdValue.GetString(), out var pathDecisionId)) return;
        if (action == "prepare-formal-solicitation")
        {
            // The first related resource of kind "procedures" is used; without one the method
            // returns silently.
            var procedure = caseVm.Process.RelatedResources.FirstOrDefault(x => x.ResourceKind == "procedures");
            if (procedure is null) return;
            var handoff = await operations.PrepareFormalSolicitationAsync(procedure.ResourceId, Guid.NewGuid());
            Navigation.OpenProcurementDetail(handoff.ResourceKind, handoff.ResourceId, handoff.ActionContext);
        }
        else if (action == "prepare-order")
        {
            var requirement = caseVm.Process.RelatedResources.FirstOrDefault(x => x.ResourceKind == "requirements");
            // When the case has no related requirement, the wizard is called with a null detail.
            var detail = requirement is null ? null : await requirements.GetAsync(requirement.ResourceId, true);
            await ProcurementOperationalWizard.CreateOrderAsync(Owner(), operations, Navigation, detail);
            // A created order opens in a new view; this one, replaced, must not set the workspace header again.
            if (Parent is not null) await ReloadAsync();
        }
        else
        {
            // The remaining keys, prepare-rfq and prepare-procedure, start a handoff from the
            // stored decision and open the resource the server returns.
            var handoff = await caseProcess.StartHandoffAsync(id, new ProcurementPathHandoffDto(pathDecisionId), Guid.NewGuid());
            Navigation.OpenProcurementDetail(handoff.ResourceKind, handoff.ResourceId, handoff.ActionContext);
        }
    }
    private void OpenResource(ProcurementProcessResourceDto target)
    {
        // The two inventory kinds use dedicated openers by ResourceId; every other kind opens the
        // generic procurement detail without an action context.
        if (target.ResourceKind == "inventory-assets") Navigation.OpenAsset(target.ResourceId);
        else if (target.ResourceKind == "inventory-stock") Navigation.OpenStock(target.ResourceId);
        else Navigation.OpenProcurementDetail(target.ResourceKind, target.ResourceId, null);
    }



    /// <summary>
    /// Maps stage keys to display names; a key not listed is returned unchanged.
    /// </summary>
    private static string StageLabel(string key) => key switch
    {
        "requirement" => "Bedarf",
        "case" => "Beschaffungsakte",
        "specification" => "Spezifikation",
        "documents" => "Vorgaben & Pflichtdokumente",
        "procedure" => "Verfahren",
        "solicitation" => "Angebotsanfrage",
        "bids" => "Angebote",
        "opening" => "Öffnung",
        "evaluation" => "Bewertung",
        "award" => "Zuschlag",
        "order" => "Bestellung",
        "receipt" => "Wareneingang",
        "inventory" => "Inventar",
        "completion" => "Abschluss",
        _ => key
    };
    /// <summary>
    /// CompletedNotRequired and NotApplicable share one text but get different colours in
    /// RenderCaseProcess; a status not listed is returned unchanged.
    /// </summary>
    private static string StageStatus(string status) => status switch
    {
        "NotStarted" => "Nicht begonnen",
        "InProgress" => "In Bearbeitung",
        "Blocked" => "Blockiert",
        "BlockedByPredecessor" => "Durch Vorgänger gesperrt",
        "CompletedOnHold" => "Abgeschlossen · gesperrt",
        "Ready" => "Bereit",
        "Completed" => "Abgeschlossen",
        "CompletedNotRequired" => "Nicht erforderlich",
        "NotApplicable" => "Nicht erforderlich",
        _ => status
    };
}
