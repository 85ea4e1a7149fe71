/*
 * Shows one procurement resource, chosen by kind and id, as a tabbed detail page. The constructor
 * takes the repositories from the facade and picks the starting tab. LoadAsync fills the view
 * model and the nullable fields that only some kinds or tabs need. Render rebuilds the workspace
 * header and the body from that state on every call. SelectTabAsync loads whatever the new tab
 * needs and then calls Render. Pending formal edits are flushed through FlushFormalAsync when the
 * view unloads and before leaving the tender minimum-requirements tab.
 */
using System.Text.Json;
using FireDB.Client.Procurement.Api;
using FireDB.Client.Procurement.Errors;
using FireDB.Client.Procurement.ViewModels;
using FireDB.Client.Procurement.Repositories;
using FireDB.PIM.Controls;
using FireDB.PIM.Hosting;
using FireDB.PIM.Navigation;
using FireDB.PIM.Workspace;
using FireDB.Shared.DTOs.Procurement;
using Microsoft.Maui.Controls.Shapes;

namespace FireDB.PIM.Views;

public sealed partial class ProcurementResourceDetailView : ProcurementViewBase
{
    private readonly string kind;
    private readonly Guid id;
    private readonly ProcurementDetailViewModel vm;
    private readonly IProcurementUiAuthorization authorization;
    private readonly IProcurementDocumentWorkspaceRepository documentWorkspace;
    private readonly IProcurementOperationalRepository operations;
    private readonly IProcurementCaseProcessRepository caseProcess;
    private readonly IProcurementResourceRepository requirements;
    private readonly IRegulatoryAdminRepository regulatoryAdmin;
    /// <summary>
    /// Each of these fields is filled only for certain kinds or tabs, and null means it was not
    /// loaded. resourceDocuments is also reset to null when a tab load fails in SelectTabAsync.
    /// </summary>
    private ProcurementDocumentFamilyPageDto? sourceDocuments;
    private ProcurementDocumentFamilyPageDto? resourceDocuments;
    private ProcurementOrderTemplateReadinessDto? orderTemplateReadiness;
    private RegulatoryRuleDetailDto? ruleDetail;
    private JsonElement? solicitationWorkspace;
    private ProcurementOperationalCatalogDto? operationalCatalog;
    /// <summary>
    /// Holds the current tab name. Render replaces it with the first available tab when the kind
    /// and workspace do not offer it.
    /// </summary>
    private string tab;
    private string formalSection = "Frist & Kontakt";
    private IReadOnlyList<ProcurementStructuredSpecificationCandidateDto> structuredSpecificationCandidates = [];
    private Func<SolicitationDraftUpdateDto>? pendingFormalUpdate;
    private bool formalDirty;

    public ProcurementResourceDetailView(IProcurementClientFacade facade, IProcurementUiAuthorization authorization, IPimNavigationService nav, string resourceKind, Guid resourceId, string? action = null) : base(nav)
    {
        kind = resourceKind;
        id = resourceId;
        this.authorization = authorization;
        documentWorkspace = facade.DocumentWorkspace;
        operations = facade.Operations;
        caseProcess = facade.CaseProcess;
        requirements = facade.Requirements;
        regulatoryAdmin = facade.RegulatoryAdmin;
        vm = ProcurementUi.DetailVm(facade, kind);
        // For example, action "timeline" opens on "Historie" for any kind, kind "cases" starts on
        // "Prozess", and every other case starts on "Übersicht".
        tab = action == "timeline" ? "Historie" : kind == "cases" ? "Prozess" : "Übersicht";
        BindingContext = vm;
        // Flushes pending formal edits when the view leaves the visual tree. The flush result is
        // not checked here.
        Unloaded += async (_, _) => await FlushFormalAsync();
    }

    /// <summary>
    /// The view model is loaded first because later steps read vm.Resource, such as a procedure's
    /// case_id or a requirement's target_id.
    /// </summary>
    protected override async Task LoadAsync(CancellationToken ct)
    {
        // Read from the server: a cached copy misses the edits made through the operational
        // routes (the editor, line changes), whose row version the next command must send.
        await vm.LoadAsync(id, forceRefresh: true, ct: ct);
        if (kind == "regulatory-rules") ruleDetail = await regulatoryAdmin.RuleDetailAsync(id, ct);
        if (kind == "cases" && vm is ProcurementCaseDetailViewModel caseVm) await caseVm.LoadProcessAsync(id, ct: ct);
        // Solicitations and tenders load their workspace, which Render also passes to Tabs to
        // decide the tab list. Only tenders also load the operational catalog.
        if (kind is "solicitations" or "tenders")
        {
            solicitationWorkspace = await operations.SolicitationWorkspaceAsync(id, ct);
            if (kind == "tenders") operationalCatalog = await operations.CatalogAsync(ct);
        }
        if (kind == "orders")
        {
            // Orders load documents and template readiness whatever the tab, because
            // OrderDocumentHeaderButtons reads the readiness on every render.
            resourceDocuments = await documentWorkspace.ForResourceAsync("PurchaseOrder", id, ct);
            orderTemplateReadiness = await operations.OrderTemplateReadinessAsync(id, ct);
        }
        else if (tab == "Dokumente" && DocumentTarget(kind) is { } target)
        {
            // A procedure with a case_id shows the documents of its case. Any other kind, or a
            // procedure without a case_id, uses its own document target and id.
            resourceDocuments = kind == "procedures" && vm.Resource is { } procedure && GuidValue(procedure, "case_id") is { } caseId
                ? await documentWorkspace.ForResourceAsync("ProcurementCase", caseId, ct)
                : await documentWorkspace.ForResourceAsync(target, id, ct);
        }
        if (kind == "cases" && tab == "Spezifikationen") resourceDocuments = await documentWorkspace.ForResourceAsync("ProcurementCase", id, ct);
        if (kind == "document-requirements" && vm.Resource is { } requirement && GuidValue(requirement, "target_id") is { } targetId)
        {
            // The document page belongs to the requirement's target, and a missing target_type
            // falls back to "ProcurementCase". A requirement without a target_id loads neither
            // documents nor specification candidates.
            resourceDocuments = await documentWorkspace.ForResourceAsync(StringValue(requirement, "target_type") ?? "ProcurementCase", targetId, ct);
            structuredSpecificationCandidates = await documentWorkspace.StructuredSpecificationsAsync(id, ct);
        }
        if (kind == "regulatory-sources") sourceDocuments = await documentWorkspace.ForRegulatorySourceAsync(id, ct);
        // Only the first timeline page, index 0, is loaded here.
        if (tab == "Historie" && ProcurementRoutes.TimelineKinds.Contains(kind)) await vm.LoadTimelineAsync(0, ct: ct);
    }

    protected override void Render()
    {
        State(vm);
        Navigation.Workspace.SelectProcurement(kind);
        InventoryVisual.Clear(Body);
        ProcurementResourceDto? resource = vm.Resource;
        // Without a resource the body stays cleared after State has shown the view model state.
        if (resource is null) return;
        // The dedicated rule layout is used only once ruleDetail has loaded. Otherwise a
        // regulatory rule falls through to the generic layout.
        if (kind == "regulatory-rules" && ruleDetail is not null) { RenderRegulatoryRule(); return; }
        if (kind == "document-requirements") { RenderDocumentRequirementWorkspace(resource); return; }
        // The buttons are built once and shared by the header and the status banner. The refresh
        // button is added to the header only.
        Button[] headerButtons = [.. RequirementButtons(resource), .. CommandButtons(resource), .. OrderDocumentHeaderButtons(resource)];
        Navigation.Workspace.SetHeader(new InventoryManagementHeader(resource.Number ?? resource.Title, $"{ProcurementUi.Label(kind)} · {ProcurementUi.DisplayValue(resource.Status)}", null, [.. headerButtons, RefreshButton()]));
        Body.Add(StatusBanner(resource, headerButtons));
        var availableTabs = Tabs(kind, solicitationWorkspace);
        // For example, a "timeline" action on a kind whose tabs lack "Historie" ends up on the
        // first listed tab.
        if (!availableTabs.Contains(tab)) tab = availableTabs[0];
        // The tab strip appears only when there is more than one tab. A selection starts
        // SelectTabAsync without awaiting it.
        if (availableTabs.Count > 1) Body.Add(new InventoryTabHeader(availableTabs, tab, selected => _ = SelectTabAsync(selected)));
        if (tab == "Historie") { RenderTimeline(); return; }
        if (tab == "Prozess" && vm is ProcurementCaseDetailViewModel caseDetail) { RenderCaseProcess(caseDetail); return; }
        // Solicitations and tenders never take this branch, so their "Dokumente" tab goes through
        // RenderResource instead.
        if (tab == "Dokumente" && kind is not "solicitations" and not "tenders" && DocumentTarget(kind) is not null) { RenderResourceDocuments(resource); return; }
        RenderResource(resource, tab);
        // Regulatory sources get their own document list appended below the generic body.
        if (kind == "regulatory-sources") RenderSourceDocuments();
    }

    private async Task SelectTabAsync(string selected)
    {
        // Checks the tab being left, not the one selected. If the flush of a tender's minimum
        // requirements fails, the view stays on that tab.
        if (kind == "tenders" && tab == "Mindestanforderungen" && !await FlushFormalAsync()) return;
        tab = selected;
        // All loads here use CancellationToken.None, so they cannot be cancelled with the view.
        try
        {
            if (tab == "Historie" && ProcurementRoutes.TimelineKinds.Contains(kind)) await vm.LoadTimelineAsync(0, ct: CancellationToken.None);
            if (tab == "Dokumente" && DocumentTarget(kind) is { } target)
            {
                resourceDocuments = kind == "procedures" && vm.Resource is { } procedure && GuidValue(procedure, "case_id") is { } caseId
                    ? await documentWorkspace.ForResourceAsync("ProcurementCase", caseId, CancellationToken.None)
                    : await documentWorkspace.ForResourceAsync(target, id, CancellationToken.None);
                // Order readiness is refreshed together with the documents, so the create button
                // reflects the latest template state.
                if (kind == "orders") orderTemplateReadiness = await operations.OrderTemplateReadinessAsync(id, CancellationToken.None);
            }
            if (kind == "cases" && tab == "Spezifikationen") resourceDocuments = await documentWorkspace.ForResourceAsync("ProcurementCase", id, CancellationToken.None);
            // The explanation is requested only when the view model is a regulatory decision.
            if (tab == "Erklärung" && vm is ProcurementRegulatoryDecisionViewModel decision) await decision.ExplainAsync();
        }
        catch (ProcurementClientException ex) { resourceDocuments = null; await Owner().DisplayAlert("Bereich konnte nicht geladen werden", ex.Error.ReasonCode ?? FriendlyError(ex.Error), "OK"); }
        catch (Exception ex) { resourceDocuments = null; await Owner().DisplayAlert("Bereich konnte nicht geladen werden", ex.Message, "OK"); }
        Render();
    }
    /// <summary>
    /// Only requirements get these buttons. The status is compared lowercased, and a null status
    /// counts as "".
    /// </summary>
    private IEnumerable<Button> RequirementButtons(ProcurementResourceDto resource)
    {
        if (kind != "requirements") yield break;
        string status = (resource.Status ?? "").ToLowerInvariant();
        // Editing requires both draft status and permission to execute "submit" on requirements.
        if (status == "draft" && authorization.CanExecute(kind, "submit"))
        {
            var edit = InventoryVisual.HeaderAction("Bearbeiten", true);
            // The view reloads after the editor dialog closes, whatever the dialog's result.
            // A save opens the saved requirement in a new view; this one, replaced, must not set the
            // workspace header again with its own buttons.
            edit.Clicked += async (_, _) => { await RequirementEditorDialog.ShowAsync(Owner(), operations, documentWorkspace, Navigation, resource); if (Parent is not null) await ReloadAsync(); };
            yield return edit;
        }
        // An approved requirement offers starting a procurement case through the wizard.
        if (status == "approved")
        {
            var start = InventoryVisual.HeaderAction("Beschaffungsvorgang starten", true);
            start.Clicked += async (_, _) => await ProcurementOperationalWizard.CreateCaseAsync(Owner(), operations, Navigation, resource);
            yield return start;
        }
    }

    /// <summary>
    /// Once a latest order document exists, only view and email actions are offered. Creating a
    /// document needs an eligible order status and readiness that is explicitly true, so a
    /// readiness that is null or not loaded yields no button.
    /// </summary>
    private IEnumerable<Button> OrderDocumentHeaderButtons(ProcurementResourceDto resource)
    {
        if (kind != "orders") yield break;

        ProcurementDocumentVersionDto? document = LatestOrderDocument();
        if (document is not null)
        {
            var open = InventoryVisual.HeaderAction("Bestelldokument anzeigen", true);
            open.Clicked += async (_, _) => await OpenResourceDocument(document);
            yield return open;

            var email = InventoryVisual.HeaderAction("E-Mail mit Bestelldokument", true);
            email.Clicked += async (_, _) => await PrepareOrderEmail(document, resource);
            yield return email;
            yield break;
        }

        if (!IsFinalOrderDocumentEligible(resource.Status)) yield break;
        if (orderTemplateReadiness?.Ready is not true) yield break;
        var create = InventoryVisual.HeaderAction("Bestelldokument erstellen", true);
        create.Clicked += async (_, _) => await GenerateOrderDocument(create);
        yield return create;
    }

    private void RenderRegulatoryRule()
    {
        // Render calls this only after checking that ruleDetail is not null.
        var detail = ruleDetail!;
        List<Button> headerButtons = [];
        // An immutable, published rule cannot be edited in place, so the same action is labelled
        // as creating a new version.
        Button edit = InventoryVisual.HeaderAction(detail.Immutable ? "Neue Version erstellen" : "Bearbeiten", true);
        edit.Clicked += async (_, _) => await EditRegulatoryRule();
        headerButtons.Add(edit);
        Button simulate = InventoryVisual.HeaderAction("Regel testen", false);
        // Testing the rule means opening the list of regulatory decisions.
        simulate.Clicked += (_, _) => Navigation.OpenProcurementList("regulatory-decisions");
        headerButtons.Add(simulate);
        headerButtons.Add(RefreshButton());
        Navigation.Workspace.SetHeader(new InventoryManagementHeader(detail.Name, "Regelwerk konfigurieren · " + ProcurementUi.DisplayValue(detail.Status), null, [.. headerButtons]));
        string lifecycleNote = detail.Immutable ? "Diese veröffentlichte Regel ist unveränderlich. Änderungen werden als neue Version angelegt." : "Dieser Entwurf kann fachlich bearbeitet und anschließend zur Prüfung eingereicht werden.";
        // The banner is green for an immutable rule and amber for an editable draft.
        Body.Add(new Border { BackgroundColor = Color.FromArgb(detail.Immutable ? "#DCFCE7" : "#FEF3C7"), Stroke = InventoryVisual.Color("PimBorderLight", "#E5E7EB"), StrokeShape = new RoundRectangle { CornerRadius = 8 }, Padding = 10, Content = new VerticalStackLayout { Spacing = 2, Children = { Text("Status: " + ProcurementUi.DisplayValue(detail.Status), true), Text(lifecycleNote) } } });
        var effectSection = new InventorySection("So wirkt diese Regel", "Vom Server aus den gespeicherten fachlichen Eingaben erzeugte Zusammenfassung.");
        effectSection.Fields.Add(new InventoryFieldDisplay("Regelwirkung", detail.Summary));
        effectSection.Fields.Add(new InventoryFieldDisplay("Regelart", ProcurementUi.DisplayValue(detail.RuleTypeKey)));
        effectSection.Fields.Add(new InventoryFieldDisplay("Beschreibung", detail.Description));
        Body.Add(effectSection);
        var conditionSection = new InventorySection("Bedingungen", "Wann diese Regel angewendet wird.");
        // Only keys present in the rule values produce a field. "amount" also gets the currency
        // appended, while the currency is still listed on its own as well.
        AddRuleValue(conditionSection, detail, "targetType", "Gilt für");
        AddRuleValue(conditionSection, detail, "amount", "Grenzwert", true);
        AddRuleValue(conditionSection, detail, "comparison", "Vergleich");
        AddRuleValue(conditionSection, detail, "currency", "Währung");
        AddRuleValue(conditionSection, detail, "valueBasis", "Wertbasis");
        AddRuleValue(conditionSection, detail, "minimumBidCount", "Mindestanzahl Angebote");
        Body.Add(conditionSection);
        var responsibility = new InventorySection("Folge und Zuständigkeit", "Was FireDB verlangt und wer fachlich zuständig ist.");
        // Each role adds four fields in a fixed order. A rule with no roles shows a single
        // placeholder field instead.
        foreach (var role in detail.Roles)
        {
            responsibility.Fields.Add(new InventoryFieldDisplay("Verantwortliche Rolle", role.DisplayName));
            responsibility.Fields.Add(new InventoryFieldDisplay("Erforderliche Berechtigung", ProcurementUi.DisplayValue(role.RequiredCapability)));
            responsibility.Fields.Add(new InventoryFieldDisplay("Anzahl Freigaben", role.MinimumActorCount.ToString()));
            responsibility.Fields.Add(new InventoryFieldDisplay("Selbstfreigabe", role.SelfActionAllowed ? "erlaubt" : "nicht erlaubt"));
        }
        if (detail.Roles.Count == 0) responsibility.Fields.Add(new InventoryFieldDisplay("Zuständigkeit", "Für diese Regel ist keine Rolle hinterlegt."));
        Body.Add(responsibility);
        var scope = new InventorySection("Geltungsbereich und Gültigkeit", "Wo und in welchem Zeitraum die Regel gilt.");
        scope.Fields.Add(new InventoryFieldDisplay("Geltungsbereich", detail.ScopeDisplayName));
        // The "g" format uses the current culture on local time. A null EffectiveTo is shown as
        // open-ended.
        scope.Fields.Add(new InventoryFieldDisplay("Gültig ab", detail.EffectiveFrom.LocalDateTime.ToString("g")));
        scope.Fields.Add(new InventoryFieldDisplay("Gültig bis", detail.EffectiveTo?.LocalDateTime.ToString("g") ?? "unbefristet"));
        Body.Add(scope);
        var sources = new InventorySection("Quelle und Nachweis", "Fachliche Grundlage mit nachvollziehbarer Herkunft.");
        if (detail.Sources.Count == 0) sources.Fields.Add(new InventoryFieldDisplay("Quelle", "Keine Quelle zugeordnet"));
        // Each source becomes a button that opens the source's detail view, followed by its
        // citation version. Without sources a placeholder is shown.
        foreach (var source in detail.Sources) { Button sourceButton = InventoryVisual.Action(source.Title + " · " + source.Publisher, false, false); sourceButton.Clicked += (_, _) => Navigation.OpenProcurementDetail("regulatory-sources", source.SourceId); sources.Fields.Add(sourceButton); sources.Fields.Add(new InventoryFieldDisplay("Fassung", source.CitationVersion)); }
        Body.Add(sources);
        var versions = new InventorySection("Versionen und Verlauf", "Bestehende Versionen bleiben unverändert nachvollziehbar.");
        // Versions are listed newest first by version number.
        foreach (var version in detail.Versions.OrderByDescending(x => x.VersionNumber)) versions.Fields.Add(new InventoryFieldDisplay($"Version {version.VersionNumber}", $"{ProcurementUi.DisplayValue(version.Status)} · erstellt {version.CreatedAt.LocalDateTime:g}"));
        Body.Add(versions);
    }

    /// <summary>
    /// Returns without adding anything when the key is missing. With money set and a "currency"
    /// value present, the text is the formatted amount, then a space, then the displayed currency;
    /// for example an amount shown as "50000" with currency "EUR" gives "50000 EUR".
    /// </summary>
    private static void AddRuleValue(InventorySection section, RegulatoryRuleDetailDto detail, string key, string label, bool money = false)
    {
        if (!detail.Values.TryGetValue(key, out var value)) return;
        var text = ProcurementUi.Value(value);
        if (money && detail.Values.TryGetValue("currency", out var currency)) text += " " + ProcurementUi.DisplayValue(currency.GetString());
        section.Fields.Add(new InventoryFieldDisplay(label, text));
    }

}
