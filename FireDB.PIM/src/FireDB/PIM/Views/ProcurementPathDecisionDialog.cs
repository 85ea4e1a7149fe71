/*
 * Shows a procurement case's readiness for choosing a path and lets the user confirm exactly one
 * candidate path, or instead record a finance, authorization or exception decision, re-run the
 * regulatory evaluation, or declare a conflict of interest. ShowAsync loads the readiness from the
 * repository, builds the page from it, pushes it modally and awaits a TaskCompletionSource that
 * CloseAsync completes after popping the page. Only a confirmed path yields a result; every other
 * action, Abbrechen and the back button close with null. One shared saving flag keeps a second
 * action from starting while one runs, and it is cleared only when an action fails or is
 * abandoned, because success always closes the page.
 */
namespace FireDB.PIM.Views;
using FireDB.Client.Procurement.Repositories;
using FireDB.PIM.Controls;
using FireDB.Shared.DTOs.Procurement;

internal sealed class ProcurementPathDecisionDialog : ContentPage
{
    private readonly IProcurementCaseProcessRepository repository;
    private readonly ProcurementPathReadinessDto readiness;
    /// <summary>
    /// Result channel that ShowAsync awaits; CloseAsync uses TrySetResult, so only the first close
    /// decides the value and later closes are ignored.
    /// </summary>
    private readonly TaskCompletionSource<ProcurementPathDecisionDto?> completion = new();
    /// <summary>
    /// Holds one button per CandidatePaths entry in the same order; RenderSelection relies on child
    /// index i matching readiness.CandidatePaths[i].
    /// </summary>
    private readonly VerticalStackLayout candidates = new() { Spacing = 8 };
    /// <summary>
    /// Its text is sent with every server call the page makes: the path confirmation, each control
    /// decision and the conflict declaration.
    /// </summary>
    private readonly Editor reason = new() { Placeholder = "Begründung / Hinweis (optional)", HeightRequest = 85, BackgroundColor = Colors.White };
    private readonly Button confirm;
    /// <summary>
    /// Null means no path chosen; RenderSelection compares it by reference against the entries of
    /// readiness.CandidatePaths.
    /// </summary>
    private ProcurementPathCandidateDto? selected;
    /// <summary>
    /// Guard shared by all actions; set before awaiting the server and reset in each failure or
    /// cancel branch.
    /// </summary>
    private bool saving;
    private ProcurementPathDecisionDialog(IProcurementCaseProcessRepository repository, ProcurementPathReadinessDto readiness)
    {
        this.repository = repository;
        this.readiness = readiness;
        Title = "Beschaffungsweg festlegen";
        BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#66000000");
        foreach (var candidate in readiness.CandidatePaths)
        {
            // Suffix appears only when the candidate states a minimum; for MinimumBidCount 3 the
            // button ends with " · Mindestens 3 Angebote", for null nothing is appended.
            string minimum = candidate.MinimumBidCount.HasValue ? $" · Mindestens {candidate.MinimumBidCount} Angebote" : "";
            var button = InventoryVisual.Action($"{candidate.Label}\n{candidate.Explanation}\nNächster Schritt: {candidate.NextStep}{minimum}", false);
            button.HeightRequest = 105;
            button.AutomationId = $"ProcurementPathCandidate_{candidate.CandidateKey}";
            // Clicking the selected candidate again (same CandidateKey) clears the choice;
            // clicking another one replaces it. Each click repaints all buttons.
            button.Clicked += (_, _) => { selected = selected?.CandidateKey == candidate.CandidateKey ? null : candidate; RenderSelection(); };
            candidates.Add(button);
        }
        // The page opens with no path chosen, so the confirm button stays disabled until a
        // candidate is clicked.
        selected = null;
        var facts = new InventorySection("Ausgangslage", $"{readiness.CaseNumber} · {readiness.Title}");
        // Facts are listed only when they arrive as a JSON object; each property becomes one row,
        // its name turned into a label by ProcurementUi.FieldLabel.
        if (readiness.Facts.ValueKind == System.Text.Json.JsonValueKind.Object)
            foreach (var value in readiness.Facts.EnumerateObject()) facts.Fields.Add(new InventoryFieldDisplay(ProcurementUi.FieldLabel(value.Name), ProcurementUi.Value(value.Value)));
        var rules = new InventorySection("Geltende Vorgaben", "Versionierte Regeln und Quellen der aktuellen Entscheidung.");
        foreach (var source in readiness.Sources) rules.Fields.Add(new InventoryFieldDisplay(source.Title, $"{ProcurementUi.DisplayValue(source.AuthorityClass)} · gültig ab {source.EffectiveFrom.LocalDateTime:d}"));
        // With no sources at all, a fixed row states that no path-specific rule source exists
        // instead of leaving the section empty.
        if (readiness.Sources.Count == 0) rules.Fields.Add(new InventoryFieldDisplay("Regelwerksauswertung", "Keine pfadspezifische Regelquelle verfügbar. Ein stiller Direktbeschaffungsweg wird nicht angenommen."));
        var blockers = new VerticalStackLayout { Spacing = 6 };
        // Blockers are plain bold red labels in their own layout, placed between the path list and
        // the control section.
        foreach (var blocker in readiness.Blockers) blockers.Add(new Label { Text = $"{blocker.Title}: {blocker.Explanation}", TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#991B1B"), FontAttributes = FontAttributes.Bold });
        var control = new InventorySection("Entscheidungsbereitschaft", "Bedarf, Finanzierung und Beschaffungsfreigabe bleiben getrennte Steuerungspunkte.");
        // The Facts lookup reads requirementsApproved only from a JSON object. Any value other
        // than JSON true shows the requirements as open.
        control.Fields.Add(new InventoryFieldDisplay("Anforderungen", readiness.Facts.ValueKind == System.Text.Json.JsonValueKind.Object && readiness.Facts.TryGetProperty("requirementsApproved", out var requirements) && requirements.ValueKind == System.Text.Json.JsonValueKind.True ? "Erfüllt" : "Offen"));
        control.Fields.Add(new InventoryFieldDisplay("Finanzierung", readiness.Finance.Status));
        control.Fields.Add(new InventoryFieldDisplay("Beschaffungsfreigabe", readiness.ProcurementAuthorization.Status));
        // An exception approval that is not configured shows "Nicht erforderlich" rather than its
        // status.
        control.Fields.Add(new InventoryFieldDisplay("Ausnahmefreigabe", readiness.ExceptionApproval.Configured ? readiness.ExceptionApproval.Status : "Nicht erforderlich"));
        control.Fields.Add(new InventoryFieldDisplay("Zulässige Wege", readiness.CandidatePaths.Count.ToString()));
        // One "Zuständigkeit" row per authorization requirement, falling back from the role
        // display name to the role id and then to "Konkrete Person".
        foreach (var requirement in readiness.ProcurementAuthorization.Requirements)
            control.Fields.Add(new InventoryFieldDisplay("Zuständigkeit", requirement.RequiredRoleDisplayName ?? requirement.RequiredRoleId ?? "Konkrete Person"));
        // Decision buttons are offered only when the readiness data marks the current actor as
        // eligible for that control; the same holds for finance and exception below.
        if (readiness.ProcurementAuthorization.CurrentActorEligible)
        {
            var approve = InventoryVisual.Action("Beschaffung freigeben", true); approve.AutomationId = "ProcurementAuthorizationApprove"; approve.Clicked += async (_, _) => await DecideAuthorization("Approved"); control.Fields.Add(approve);
            var decline = InventoryVisual.Action("Beschaffungsfreigabe ablehnen", false); decline.AutomationId = "ProcurementAuthorizationReject"; decline.Clicked += async (_, _) => await DecideAuthorization("Rejected"); control.Fields.Add(decline);
        }
        if (readiness.Finance.CurrentActorEligible)
        {
            // If any finance requirement has Mode "External", approving sends "ExternalConfirmed",
            // which makes DecideFinance collect an authority and a reference first; otherwise it
            // sends "Approved".
            bool external=readiness.Finance.Requirements.Any(x=>x.Mode=="External"); var approve=InventoryVisual.Action(external ? "Externe Finanzentscheidung bestätigen" : "Finanzierung bestätigen",true);approve.AutomationId="ProcurementFinanceApprove";approve.Clicked += async (_,_)=>await DecideFinance(external ? "ExternalConfirmed" : "Approved");control.Fields.Add(approve);
            var fiscalReject=InventoryVisual.Action("Finanzierung ablehnen",false);fiscalReject.AutomationId="ProcurementFinanceReject";fiscalReject.Clicked += async (_,_)=>await DecideFinance("Rejected");control.Fields.Add(fiscalReject);
        }
        if (readiness.ExceptionApproval.CurrentActorEligible)
        {
            var approve = InventoryVisual.Action("Ausnahme freigeben", true); approve.AutomationId = "ProcurementExceptionApprove"; approve.Clicked += async (_,_) => await DecideException("Approved"); control.Fields.Add(approve);
            var reject = InventoryVisual.Action("Ausnahme ablehnen", false); reject.AutomationId = "ProcurementExceptionReject"; reject.Clicked += async (_,_) => await DecideException("Rejected"); control.Fields.Add(reject);
        }
        // The re-evaluation button appears only for a missing or stale regulatory snapshot
        // blocker.
        if (readiness.Blockers.Any(x=>x.Code is "regulatory_snapshot_missing" or "regulatory_snapshot_stale"))
        {
            var evaluate = InventoryVisual.Action("Regelwerk neu auswerten", true); evaluate.AutomationId = "ProcurementRegulatoryEvaluate";
            evaluate.Clicked += async (_, _) => await EvaluateRegulatory();
            control.Fields.Add(evaluate);
        }
        // The conflict declaration is offered to every user, whatever their eligibility.
        var conflict = InventoryVisual.Action("Interessenkonflikt erklären", false); conflict.AutomationId = "ProcurementConflictDeclare"; conflict.Clicked += async (_, _) => await DeclareConflict(); control.Fields.Add(conflict);
        var paths = new InventorySection("Mögliche Beschaffungswege", "Wählen Sie genau einen serverseitig zulässigen Weg bewusst aus. Die fachliche Beschaffungsfreigabe erfolgt anschließend separat in der Beschaffungsakte.");
        paths.Fields.Add(candidates);
        var hint = new InventorySection("Hinweis zur Wegauswahl", "Die Auswahl bestimmt den folgenden Prozessweg. Sie erteilt noch keine Beschaffungsfreigabe.");
        hint.Fields.Add(reason);
        // Section order on screen: facts, rules, candidate paths, blockers, controls, then the
        // reason editor.
        var content = new VerticalStackLayout { Padding = 18, Spacing = 14, Children = { facts, rules, paths, blockers, control, hint } };
        var cancel = InventoryVisual.Action("Abbrechen", false); cancel.Clicked += async (_,_)=>await CloseAsync(null);
        confirm = InventoryVisual.Action("Beschaffungsweg festlegen", true); confirm.AutomationId = "ProcurementPathConfirm"; confirm.Clicked += async (_,_) => await ConfirmAsync();
        // Three rows: a 70-unit header, the scrolling content taking the remaining height, and a
        // 70-unit button bar.
        var designed = new Grid { RowDefinitions = { new RowDefinition(70), new RowDefinition(GridLength.Star), new RowDefinition(70) }, MaximumWidthRequest = 1380, MaximumHeightRequest = 940, BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#FFE0AA") };
        designed.Children.Add(new Border { Padding = 14, Content = new VerticalStackLayout { Children = { new Label { Text = "Beschaffungsweg festlegen", FontSize = 22, FontAttributes = FontAttributes.Bold }, new Label { Text = $"{readiness.CaseNumber} · {readiness.Title}" } } } });
        designed.Children.Add(new ScrollView { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Always }.AtRow(1));
        designed.Children.Add(new Border { BackgroundColor = Colors.White, Padding = 10, Content = new HorizontalStackLayout { HorizontalOptions = LayoutOptions.End, Spacing = 10, Children = { cancel, confirm } } }.AtRow(2));
        designed.AutomationId = "PimLargeWorkDialog";
        Content = new Grid { Padding = 24, Children = { designed } };
        // Must run after confirm is assigned, since it sets confirm.IsEnabled; it paints all
        // candidates as unselected and disables confirm.
        RenderSelection();
    }

    /// <summary>
    /// Readiness is fetched before the page exists, so a failing GetPathAsync shows no dialog and
    /// the exception reaches the caller. The returned task finishes only when the page closes; it
    /// is non-null only after a confirmed path.
    /// </summary>
    public static async Task<ProcurementPathDecisionDto?> ShowAsync(Page owner, IProcurementCaseProcessRepository repository, Guid caseId)
    {
        var readiness = await repository.GetPathAsync(caseId);
        var dialog = new ProcurementPathDecisionDialog(repository, readiness);
        await owner.Navigation.PushModalAsync(new NavigationPage(dialog));
        return await dialog.completion.Task;
    }

    private void RenderSelection()
    {
        for (int i = 0; i < candidates.Count; i++)
        {
            // The cast holds because the constructor adds nothing but candidate buttons to this
            // layout.
            var button = (Button)candidates[i];
            bool active = readiness.CandidatePaths[i] == selected;
            button.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(active ? "#155E75" : "#2563EB");
            button.BorderWidth = active ? 4 : 1;
            button.BorderColor = Microsoft.Maui.Graphics.Color.FromArgb(active ? "#FACC15" : "#8B6B3E");
            // The old check mark is trimmed before one is optionally prepended, so repeated
            // renders never stack marks on the same button.
            button.Text = (active ? "✓ " : "") + button.Text.TrimStart('✓', ' ');
        }
        // Confirm needs both the server's Ready flag and a local selection.
        confirm.IsEnabled = readiness.Ready && selected is not null;
    }
    private async Task ConfirmAsync()
    {
        // Besides the saving and selection checks, it returns silently when the readiness lacks a
        // regulatory snapshot id or input hash, since both are sent with the confirmation.
        if (saving || selected is null || readiness.RegulatorySnapshotId is null || readiness.RegulatoryInputHash is null) return;
        saving = true;
        try
        {
            // The request carries the chosen CandidateKey, the case row version and the snapshot
            // id and hash from the loaded readiness, plus the reason text; a new Guid is passed on
            // each call.
            var result = await repository.ConfirmPathAsync(readiness.CaseId, new ProcurementPathConfirmDto(selected.CandidateKey, readiness.CaseRowVersion, readiness.RegulatorySnapshotId.Value, readiness.RegulatoryInputHash, reason.Text), Guid.NewGuid());
            // On failure the catch shows the server message and clears saving, leaving the page
            // open so the user can retry.
            await CloseAsync(result);
        }
        catch (Exception ex) { await DisplayAlert("Beschaffungsweg nicht gespeichert", ex.Message, "OK"); saving = false; }
    }
    private async Task DecideFinance(string decision)
    {
        if (saving) return; saving = true;
        try
        {
            // Every finance decision carries this source entry; an external confirmation adds its
            // evidence below.
            var evidence = new Dictionary<string, object?> { ["source"] = "PIM finance workspace" };
            // An external confirmation asks for the responsible authority and then a reference; a
            // blank or cancelled answer in either prompt clears saving and returns without any
            // server call. Both answers are trimmed, and confirmedAt is the current UTC time in
            // round-trip "O" format.
            if (decision == "ExternalConfirmed") { var authority = await DisplayPromptAsync("Externe Finanzentscheidung", "Verantwortliche Stelle:", "Weiter", "Abbrechen"); if (string.IsNullOrWhiteSpace(authority)) { saving = false; return; } var reference = await DisplayPromptAsync("Externe Finanzentscheidung", "Nachweis-/Vorgangsreferenz:", "Bestätigen", "Abbrechen"); if (string.IsNullOrWhiteSpace(reference)) { saving = false; return; } evidence["authorityOfRecord"] = authority.Trim(); evidence["reference"] = reference.Trim(); evidence["confirmedAt"] = DateTimeOffset.UtcNow.ToString("O"); }
            await repository.DecideFinanceAsync(readiness.CaseId, new ProcurementControlDecisionRequestDto(decision, reason.Text, evidence), Guid.NewGuid());
            // Both "Approved" and "ExternalConfirmed" report the financing as confirmed; anything
            // else reports a rejection. The page then closes with null.
            await DisplayAlert("Finanzentscheidung", decision is "Approved" or "ExternalConfirmed" ? "Die Finanzierung wurde bestätigt." : "Die Finanzierung wurde abgelehnt.", "OK"); await CloseAsync(null);
        }
        catch (Exception ex) { await DisplayAlert("Finanzentscheidung fehlgeschlagen", ex.Message, "OK"); saving = false; }
    }
    /// <summary>
    /// Same shape as DecideFinance without prompts: send the decision with the reason and a fixed
    /// source, report the outcome, close with null, or on failure alert and clear saving.
    /// </summary>
    private async Task DecideAuthorization(string decision)
    { if (saving) return; saving = true; try { await repository.DecideAuthorizationAsync(readiness.CaseId, new ProcurementControlDecisionRequestDto(decision, reason.Text, new Dictionary<string, object?> { ["source"] = "PIM procurement authorization workspace" }), Guid.NewGuid()); await DisplayAlert("Beschaffungsfreigabe", decision == "Approved" ? "Die Beschaffung wurde freigegeben." : "Die Beschaffungsfreigabe wurde abgelehnt.", "OK"); await CloseAsync(null); } catch (Exception ex) { await DisplayAlert("Beschaffungsfreigabe fehlgeschlagen", ex.Message, "OK"); saving = false; } }
    /// <summary>
    /// Identical flow for the exception approval, tagged with its own source entry.
    /// </summary>
    private async Task DecideException(string decision)
    { if (saving) return; saving = true; try { await repository.DecideExceptionAsync(readiness.CaseId, new ProcurementControlDecisionRequestDto(decision, reason.Text, new Dictionary<string, object?> { ["source"] = "PIM exception workspace" }), Guid.NewGuid()); await DisplayAlert("Ausnahmeentscheidung", decision == "Approved" ? "Die Ausnahme wurde freigegeben." : "Die Ausnahme wurde abgelehnt.", "OK"); await CloseAsync(null); } catch (Exception ex) { await DisplayAlert("Ausnahmeentscheidung fehlgeschlagen", ex.Message, "OK"); saving = false; } }
    /// <summary>
    /// After a successful re-evaluation the page closes with null and the message asks the user to
    /// reopen it, since this page still holds the old readiness.
    /// </summary>
    private async Task EvaluateRegulatory()
    { if (saving) return; saving = true; try { await repository.EvaluateRegulatoryAsync(readiness.CaseId, Guid.NewGuid()); await DisplayAlert("Regelwerk", "Die aktuellen Vorgaben wurden neu ausgewertet. Öffnen Sie die Entscheidung erneut.", "OK"); await CloseAsync(null); } catch (Exception ex) { await DisplayAlert("Regelwerksauswertung fehlgeschlagen", ex.Message, "OK"); saving = false; } }
    private async Task DeclareConflict()
    {
        // The confirmation prompt comes before saving is set, so declining it leaves the page
        // untouched.
        if (saving || !await DisplayAlert("Interessenkonflikt", "Möchten Sie sich für diese Beschaffungswegentscheidung als nicht mitwirkungsberechtigt markieren?", "Erklären", "Abbrechen")) return;
        saving = true;
        // The conflict is always declared for "ProcurementAuthorization", with the reason text and
        // a null third argument.
        try { await repository.SelfDeclareConflictAsync(readiness.CaseId, new ProcurementConflictRequestDto("ProcurementAuthorization", reason.Text, null), Guid.NewGuid()); await DisplayAlert("Interessenkonflikt", "Die Erklärung wurde gespeichert. Die Aufgabe wird neu aufgelöst.", "OK"); await CloseAsync(null); }
        catch (Exception ex) { await DisplayAlert("Erklärung fehlgeschlagen", ex.Message, "OK"); saving = false; }
    }
    private async Task CloseAsync(ProcurementPathDecisionDto? result)
    {
        // The page is popped before the result is set, so the awaiting caller resumes only after
        // the modal is gone.
        await Navigation.PopModalAsync();
        completion.TrySetResult(result);
    }

    /// <summary>
    /// Returning true takes over the hardware back button. When no action is running, the dialog
    /// closes through CloseAsync, so the awaiting caller gets null instead of hanging.
    /// </summary>
    protected override bool OnBackButtonPressed() { if (!saving) _ = CloseAsync(null); return true; }
}
