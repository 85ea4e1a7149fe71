/*
 * Shows a modal page where the current user grants or refuses procurement authorization for one
 * case. ShowAsync loads the case's path readiness from the repository, builds the page from it,
 * pushes it modally and awaits a TaskCompletionSource that is completed only when the page closes.
 * The constructor turns the readiness data into read-only sections for facts, rule sources and
 * blockers. The approve and reject buttons both go through Decide, which submits the decision with
 * the editor's note and then closes the page. The saving and closing flags keep a decision from
 * being sent twice and stop a cancel from closing the page while a submission runs.
 */
namespace FireDB.PIM.Views;

using FireDB.Client.Procurement.Repositories;
using FireDB.PIM.Controls;
using FireDB.Shared.DTOs.Procurement;

internal sealed class ProcurementAuthorizationDecisionDialog : ContentPage
{
    private readonly IProcurementCaseProcessRepository repository;
    private readonly ProcurementPathReadinessDto readiness;
    /// <summary>
    /// Completes with true only after a decision was saved; cancel and the back button complete it
    /// with false.
    /// </summary>
    private readonly TaskCompletionSource<bool> completion = new();
    private readonly Editor reason = new()
    {
        Placeholder = "Entscheidungshinweis / Begründung",
        HeightRequest = 100,
        BackgroundColor = Colors.White
    };
    /// <summary>
    /// Set when Decide starts and left true after success, so no second decision can follow; reset
    /// only on failure.
    /// </summary>
    private bool saving;
    /// <summary>
    /// Makes sure PopModalAsync and completion run at most once.
    /// </summary>
    private bool closing;

    private ProcurementAuthorizationDecisionDialog(IProcurementCaseProcessRepository repository, ProcurementPathReadinessDto readiness)
    {
        this.repository = repository;
        this.readiness = readiness;
        Title = "Beschaffung freigeben";
        BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#66000000");

        var summary = new InventorySection("Entscheidungsbereitschaft", "Die Wegauswahl ist vorbereitet. Diese Entscheidung erteilt oder verweigert die fachliche Beschaffungsfreigabe.");
        // Finds the candidate path whose key matches the current decision; with no match, the
        // label below falls back to the decision's PathFamily, and with no decision to "Nicht
        // festgelegt".
        var selected = readiness.CurrentDecision is null ? null : readiness.CandidatePaths.FirstOrDefault(x => x.CandidateKey == readiness.CurrentDecision.CandidateKey);
        summary.Fields.Add(new InventoryFieldDisplay("Beschaffungsweg", selected?.Label ?? readiness.CurrentDecision?.PathFamily ?? "Nicht festgelegt"));
        // The facts are read only from a JSON object; a missing fact or any value other than JSON
        // true counts as "Offen".
        var facts = readiness.Facts.ValueKind == System.Text.Json.JsonValueKind.Object;
        summary.Fields.Add(new InventoryFieldDisplay("Anforderungen", facts && readiness.Facts.TryGetProperty("requirementsApproved", out var requirements) && requirements.ValueKind == System.Text.Json.JsonValueKind.True ? "Erfüllt" : "Offen"));
        summary.Fields.Add(new InventoryFieldDisplay("Pflichtdokumente", facts && readiness.Facts.TryGetProperty("requiredDocumentsSatisfied", out var documents) && documents.ValueKind == System.Text.Json.JsonValueKind.True ? "Erfüllt" : "Offen"));
        summary.Fields.Add(new InventoryFieldDisplay("Finanzierung", readiness.Finance.Status));
        summary.Fields.Add(new InventoryFieldDisplay("Beschaffungsfreigabe", readiness.ProcurementAuthorization.Status));
        // One row per requirement; a requirement with neither a role display name nor a role id
        // shows "Konkrete Person".
        foreach (var requirement in readiness.ProcurementAuthorization.Requirements)
            summary.Fields.Add(new InventoryFieldDisplay("Zuständigkeit", requirement.RequiredRoleDisplayName ?? requirement.RequiredRoleId ?? "Konkrete Person"));

        var authority = new InventorySection("Geltende Vorgaben", "Versionierte Regeln und Quellen der aktuellen Entscheidung.");
        foreach (var source in readiness.Sources)
            authority.Fields.Add(new InventoryFieldDisplay(source.Title, $"{ProcurementUi.DisplayValue(source.AuthorityClass)} · gültig ab {source.EffectiveFrom.LocalDateTime:d}"));
        // With no sources, a single explanatory row is shown instead of an empty section.
        if (readiness.Sources.Count == 0)
            authority.Fields.Add(new InventoryFieldDisplay("Regelwerksauswertung", "Keine pfadspezifische Regelquelle ausgewiesen."));

        var blockers = new VerticalStackLayout { Spacing = 6 };
        // Every blocker except the one coded procurement_authorization_pending is listed in bold
        // red as title and explanation.
        foreach (var blocker in readiness.Blockers.Where(x => x.Code != "procurement_authorization_pending"))
            blockers.Add(new Label { Text = $"{blocker.Title}: {blocker.Explanation}", TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#991B1B"), FontAttributes = FontAttributes.Bold });

        var approve = InventoryVisual.Action("Beschaffung freigeben", primary: true); approve.AutomationId = "ProcurementAuthorizationApproveFinal";
        // Both buttons are enabled only when a path decision exists and the current actor is
        // reported eligible; listed blockers do not disable them.
        approve.IsEnabled = readiness.CurrentDecision is not null && readiness.ProcurementAuthorization.CurrentActorEligible;
        approve.Clicked += async (_, _) => await Decide("Approved");
        var reject = InventoryVisual.Action("Beschaffung ablehnen", primary: false); reject.AutomationId = "ProcurementAuthorizationRejectFinal";
        reject.IsEnabled = readiness.CurrentDecision is not null && readiness.ProcurementAuthorization.CurrentActorEligible;
        reject.Clicked += async (_, _) => await Decide("Rejected");

        var actions = new HorizontalStackLayout { Spacing = 10, Children = { approve, reject } };
        var note = new InventorySection("Entscheidungshinweis", "Der Hinweis wird gemeinsam mit der unveränderlichen Freigabeentscheidung historisiert.");
        note.Fields.Add(reason);
        var form = new VerticalStackLayout
        {
            Padding = 18,
            Spacing = 14,
            Children =
            {
                summary,
                authority,
                blockers,
                note,
                actions
            }
        };

        var cancelButton = InventoryVisual.Action("Abbrechen");
        cancelButton.Clicked += async (_, _) => await Close(false);
        // The padded outer grid shows the translucent page background around a card capped at 1180
        // by 900, with rows for header, scrolling form and a footer holding the cancel button.
        Content = new Grid { Padding = 24, Children =
        {
            new Grid
            {
                RowDefinitions = new RowDefinitionCollection { new RowDefinition(70), new RowDefinition(GridLength.Star), new RowDefinition(70) }, MaximumWidthRequest = 1180,MaximumHeightRequest=900,
                BackgroundColor=Microsoft.Maui.Graphics.Color.FromArgb("#FFE0AA"),Children =
                {
                    new Border{Padding=14,Content=new VerticalStackLayout{Children={new Label { Text = "Beschaffung freigeben", FontSize = 22, FontAttributes = FontAttributes.Bold }, new Label { Text = $"{readiness.CaseNumber} · {readiness.Title}" }}}},
                    new ScrollView { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Always }.AtRow(1),
                    new Border { BackgroundColor = Colors.White, Padding = 10, Content = new HorizontalStackLayout { HorizontalOptions = LayoutOptions.End, Children = { cancelButton } } }.AtRow(2)
                }
            }
        } };
    }

    public static async Task<bool> ShowAsync(Page owner, IProcurementCaseProcessRepository repository, Guid caseId)
    {
        // If loading throws, no page is pushed and the exception reaches the caller.
        var readiness = await repository.GetPathAsync(caseId);
        var dialog = new ProcurementAuthorizationDecisionDialog(repository, readiness);
        await owner.Navigation.PushModalAsync(new NavigationPage(dialog));
        // The caller resumes only when Close sets the result.
        return await dialog.completion.Task;
    }

    private async Task Decide(string decision)
    {
        // A second click while a request is running is ignored.
        if (saving) return;
        saving = true;
        try
        {
            // The metadata carries the path decision id, null when there is none, and each attempt
            // passes a fresh Guid, so a retry after failure sends a new one.
            await repository.DecideAuthorizationAsync(readiness.CaseId, new ProcurementControlDecisionRequestDto(decision, reason.Text, new()
            {
                ["source"] = "PIM procurement authorization workspace",
                ["pathDecisionId"] = readiness.CurrentDecision?.PathDecisionId
            }), Guid.NewGuid());
            await DisplayAlert("Beschaffungsfreigabe", decision == "Approved" ? "Die Beschaffung wurde freigegeben." : "Die Beschaffung wurde abgelehnt.", "OK");
            // Passing true lets this call through Close's guard even though saving is still set.
            await Close(true);
        }
        catch (Exception exception)
        {
            // The page stays open and saving is cleared so the user can try again.
            await DisplayAlert("Beschaffungsfreigabe fehlgeschlagen", exception.Message, "OK");
            saving = false;
        }
    }

    private async Task Close(bool changed)
    {
        // A cancel during saving is dropped, and once closing is set every later call returns at
        // once.
        if (closing || (saving && !changed)) return;
        closing = true;
        await Navigation.PopModalAsync();
        // The result is set only after the pop finishes; TrySetResult does nothing if the source
        // is already complete.
        completion.TrySetResult(changed);
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true suppresses the default back navigation, so closing goes through Close's
        // guards and still completes the caller's task with false.
        _ = Close(false);
        return true;
    }
}
