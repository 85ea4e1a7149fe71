/*
 * View models for the procurement screens, each a thin layer over one repository reached through
 * IProcurementClientFacade. Most list and detail screens are one-line subclasses that only choose
 * which facade repository the shared list or detail base uses. The rest hold their own loaded DTOs
 * and fill them through the base's RunLatestAsync, passing the flag the dashboard exposes as
 * refreshing. The case screen also wraps document work in RunBusyAsync, and it reads its document
 * families again after each upload or review step.
 */
using FireDB.Client.Procurement.Repositories;
using FireDB.Shared.DTOs.Procurement;

namespace FireDB.Client.Procurement.ViewModels;

/// <summary>
/// Forwards requirement editing straight to the operational repository and keeps no state. Each
/// call's result goes back to the caller and nothing on the view model changes.
/// </summary>
public sealed class ProcurementRequirementEditorViewModel : ProcurementViewModelBase
{
    private readonly IProcurementOperationalRepository repository;
    public ProcurementRequirementEditorViewModel(IProcurementOperationalRepository repository) => this.repository = repository;
    /// <summary>
    /// Always reports not empty, because the editor holds no loaded data of its own.
    /// </summary>
    public override bool IsEmpty => false;
    public Task<ProcurementOperationalCatalogDto> CatalogAsync(CancellationToken ct = default) => repository.CatalogAsync(ct);
    public Task<IReadOnlyList<ProcurementArticleCatalogItemDto>> SearchArticlesAsync(string query, CancellationToken ct = default) => repository.SearchArticlesAsync(query, ct);
    /// <summary>
    /// key is forwarded unchanged on every mutation. Unlike the case screen, this view model does
    /// not create the key, so the caller decides whether two calls share one.
    /// </summary>
    public Task<ProcurementResourceDto> CreateAsync(OperationalRequirementCreateDto request, Guid key, CancellationToken ct = default) => repository.CreateRequirementAsync(request, key, ct);
    public Task<ProcurementResourceDto> UpdateAsync(Guid id, OperationalRequirementUpdateDto request, Guid key, CancellationToken ct = default) => repository.UpdateRequirementAsync(id, request, key, ct);
    public Task<ProcurementResourceDto> AddLineAsync(Guid id, OperationalRequirementLineMutationDto request, Guid key, CancellationToken ct = default) => repository.AddRequirementLineAsync(id, request, key, ct);
    public Task<ProcurementResourceDto> UpdateLineAsync(Guid id, Guid lineId, OperationalRequirementLineMutationDto request, Guid key, CancellationToken ct = default) => repository.UpdateRequirementLineAsync(id, lineId, request, key, ct);
    public Task<ProcurementResourceDto> RemoveLineAsync(Guid id, Guid lineId, OperationalRequirementLineRemoveDto request, Guid key, CancellationToken ct = default) => repository.RemoveRequirementLineAsync(id, lineId, request, key, ct);
}

/// <summary>
/// Each list/detail pair from here on only binds the shared base class to one facade repository.
/// Changing which resource a screen shows means changing the property passed to base.
/// </summary>
public sealed class ProcurementProcedureListViewModel : ProcurementListViewModel { public ProcurementProcedureListViewModel(IProcurementClientFacade f) : base(f.Procedures) { } }
public sealed class ProcurementProcedureDetailViewModel : ProcurementDetailViewModel { public ProcurementProcedureDetailViewModel(IProcurementClientFacade f) : base(f.Procedures) { } }
public sealed class ProcurementAwardListViewModel : ProcurementListViewModel { public ProcurementAwardListViewModel(IProcurementClientFacade f) : base(f.Awards) { } }
public sealed class ProcurementAwardDetailViewModel : ProcurementDetailViewModel { public ProcurementAwardDetailViewModel(IProcurementClientFacade f) : base(f.Awards) { } }
public sealed class ProcurementOrderListViewModel : ProcurementListViewModel { public ProcurementOrderListViewModel(IProcurementClientFacade f) : base(f.Orders) { } }
public sealed class ProcurementOrderDetailViewModel : ProcurementDetailViewModel { public ProcurementOrderDetailViewModel(IProcurementClientFacade f) : base(f.Orders) { } }
public sealed class ProcurementReceiptListViewModel : ProcurementListViewModel { public ProcurementReceiptListViewModel(IProcurementClientFacade f) : base(f.Receipts) { } }
public sealed class ProcurementReceiptDetailViewModel : ProcurementDetailViewModel { public ProcurementReceiptDetailViewModel(IProcurementClientFacade f) : base(f.Receipts) { } }
public sealed class ProcurementDocumentListViewModel : ProcurementListViewModel { public ProcurementDocumentListViewModel(IProcurementClientFacade f) : base(f.Documents) { } }
public sealed class ProcurementDocumentDetailViewModel : ProcurementDetailViewModel { public ProcurementDocumentDetailViewModel(IProcurementClientFacade f) : base(f.Documents) { } }
public sealed class ProcurementSpecificationListViewModel : ProcurementListViewModel { public ProcurementSpecificationListViewModel(IProcurementClientFacade f) : base(f.Specifications) { } }
public sealed class ProcurementSpecificationDetailViewModel : ProcurementDetailViewModel { public ProcurementSpecificationDetailViewModel(IProcurementClientFacade f) : base(f.Specifications) { } }
public sealed class ProcurementSolicitationListViewModel : ProcurementListViewModel { public ProcurementSolicitationListViewModel(IProcurementClientFacade f) : base(f.Solicitations) { } }
public sealed class ProcurementSolicitationDetailViewModel : ProcurementDetailViewModel { public ProcurementSolicitationDetailViewModel(IProcurementClientFacade f) : base(f.Solicitations) { } }
public sealed class ProcurementTenderListViewModel : ProcurementListViewModel { public ProcurementTenderListViewModel(IProcurementClientFacade f) : base(f.Tenders) { } }
public sealed class ProcurementTenderDetailViewModel : ProcurementDetailViewModel { public ProcurementTenderDetailViewModel(IProcurementClientFacade f) : base(f.Tenders) { } }
public sealed class ProcurementEvaluationListViewModel : ProcurementListViewModel { public ProcurementEvaluationListViewModel(IProcurementClientFacade f) : base(f.Evaluations) { } }
public sealed class ProcurementEvaluationDetailViewModel : ProcurementDetailViewModel { public ProcurementEvaluationDetailViewModel(IProcurementClientFacade f) : base(f.Evaluations) { } }
public sealed class ProcurementParticipantListViewModel : ProcurementListViewModel { public ProcurementParticipantListViewModel(IProcurementClientFacade f) : base(f.Participants) { } }
public sealed class ProcurementParticipantDetailViewModel : ProcurementDetailViewModel { public ProcurementParticipantDetailViewModel(IProcurementClientFacade f) : base(f.Participants) { } }
/// <summary>
/// The bid list uses the generic list base with the facade's Bids repository, while the bid detail
/// below has a class of its own.
/// </summary>
public sealed class ProcurementBidListViewModel : ProcurementListViewModel { public ProcurementBidListViewModel(IProcurementClientFacade f) : base(f.Bids) { } }

/// <summary>
/// Holds one bid as a ProcurementBidDetailDto and tells the screen which of the two tested subtypes
/// it is.
/// </summary>
public sealed class ProcurementBidDetailViewModel : ProcurementViewModelBase
{
    private readonly IProcurementClientFacade facade;
    private ProcurementBidDetailDto? bid;
    public ProcurementBidDetailViewModel(IProcurementClientFacade facade) => this.facade = facade;
    public ProcurementBidDetailDto? Bid { get => bid; private set { if (Set(ref bid, value)) DataChanged(); } }
    /// <summary>
    /// Both flags are type tests on Bid. A sealed DTO makes IsSealed true, an opened one makes
    /// IsOpened true, and null or any other subtype leaves both false.
    /// </summary>
    public bool IsSealed => Bid is SealedProcurementBidDetailDto;
    public bool IsOpened => Bid is OpenedProcurementBidDetailDto;
    public override bool IsEmpty => Bid is null;
    /// <summary>
    /// IsSealed and IsOpened are computed from Bid, and the Bid setter does not announce them, so
    /// they are raised here after the assignment. Without these calls, bound views would keep the
    /// previous bid's state. The run passes false for the flag the dashboard calls refreshing.
    /// </summary>
    public Task LoadAsync(Guid id, CancellationToken ct = default) => RunLatestAsync(async token => { Bid = await facade.Bids.GetBidAsync(id, token).ConfigureAwait(false); OnPropertyChanged(nameof(IsSealed)); OnPropertyChanged(nameof(IsOpened)); }, false, ct);
}

public sealed class ProcurementOpeningListViewModel : ProcurementListViewModel { public ProcurementOpeningListViewModel(IProcurementClientFacade f) : base(f.Openings) { } }
public sealed class ProcurementOpeningDetailViewModel : ProcurementDetailViewModel { public ProcurementOpeningDetailViewModel(IProcurementClientFacade f) : base(f.Openings) { } }

public sealed class ProcurementDocumentRequirementListViewModel : ProcurementListViewModel { public ProcurementDocumentRequirementListViewModel(IProcurementClientFacade f) : base(f.DocumentRequirements) { } }
public sealed class ProcurementDocumentRequirementDetailViewModel : ProcurementDetailViewModel { public ProcurementDocumentRequirementDetailViewModel(IProcurementClientFacade f) : base(f.DocumentRequirements) { } }
public sealed class ProcurementRegulatoryProfileListViewModel : ProcurementListViewModel { public ProcurementRegulatoryProfileListViewModel(IProcurementClientFacade f) : base(f.RegulatoryProfiles) { } }
public sealed class ProcurementRegulatoryProfileDetailViewModel : ProcurementDetailViewModel { public ProcurementRegulatoryProfileDetailViewModel(IProcurementClientFacade f) : base(f.RegulatoryProfiles) { } }
public sealed class ProcurementJurisdictionListViewModel : ProcurementListViewModel { public ProcurementJurisdictionListViewModel(IProcurementClientFacade f) : base(f.Jurisdictions) { } }
public sealed class ProcurementJurisdictionDetailViewModel : ProcurementDetailViewModel { public ProcurementJurisdictionDetailViewModel(IProcurementClientFacade f) : base(f.Jurisdictions) { } }
public sealed class ProcurementRegulatoryProfileVersionListViewModel : ProcurementListViewModel { public ProcurementRegulatoryProfileVersionListViewModel(IProcurementClientFacade f) : base(f.RegulatoryProfileVersions) { } }
public sealed class ProcurementRegulatoryProfileVersionDetailViewModel : ProcurementDetailViewModel { public ProcurementRegulatoryProfileVersionDetailViewModel(IProcurementClientFacade f) : base(f.RegulatoryProfileVersions) { } }
public sealed class ProcurementRegulatoryRuleListViewModel : ProcurementListViewModel { public ProcurementRegulatoryRuleListViewModel(IProcurementClientFacade f) : base(f.RegulatoryRules) { } }
public sealed class ProcurementRegulatoryRuleDetailViewModel : ProcurementDetailViewModel { public ProcurementRegulatoryRuleDetailViewModel(IProcurementClientFacade f) : base(f.RegulatoryRules) { } }
public sealed class ProcurementRegulatoryRuleVersionListViewModel : ProcurementListViewModel { public ProcurementRegulatoryRuleVersionListViewModel(IProcurementClientFacade f) : base(f.RegulatoryRuleVersions) { } }
public sealed class ProcurementRegulatoryRuleVersionDetailViewModel : ProcurementDetailViewModel { public ProcurementRegulatoryRuleVersionDetailViewModel(IProcurementClientFacade f) : base(f.RegulatoryRuleVersions) { } }
public sealed class ProcurementRegulatorySourceListViewModel : ProcurementListViewModel { public ProcurementRegulatorySourceListViewModel(IProcurementClientFacade f) : base(f.RegulatorySources) { } }
public sealed class ProcurementRegulatorySourceDetailViewModel : ProcurementDetailViewModel { public ProcurementRegulatorySourceDetailViewModel(IProcurementClientFacade f) : base(f.RegulatorySources) { } }
public sealed class ProcurementRegulatoryDecisionListViewModel : ProcurementListViewModel { public ProcurementRegulatoryDecisionListViewModel(IProcurementClientFacade f) : base(f.RegulatoryDecisions) { } }
/// <summary>
/// A decision detail screen that can also fetch an explanation for the loaded decision.
/// </summary>
public sealed class ProcurementRegulatoryDecisionViewModel : ProcurementDetailViewModel
{
    private readonly IProcurementClientFacade facade;
    private RegulatoryExplainabilityDto? explanation;
    public ProcurementRegulatoryDecisionViewModel(IProcurementClientFacade f) : base(f.RegulatoryDecisions) => facade = f;
    /// <summary>
    /// Nothing in this class clears Explanation when another decision loads, so it keeps the last
    /// fetched result until ExplainAsync runs again.
    /// </summary>
    public RegulatoryExplainabilityDto? Explanation { get => explanation; private set => Set(ref explanation, value); }
    /// <summary>
    /// Does nothing when no decision is loaded. Otherwise it asks for the explanation of the loaded
    /// Resource's ResourceId, with the flag set to true.
    /// </summary>
    public Task ExplainAsync(CancellationToken ct = default) => Resource is null ? Task.CompletedTask : RunLatestAsync(async token => Explanation = await facade.RegulatoryDecisions.ExplainAsync(Resource.ResourceId, token).ConfigureAwait(false), true, ct);
}

/// <summary>
/// Cases have a list here and their detail further down; requirement edits go through the editor
/// view model above.
/// </summary>
public sealed class ProcurementCaseListViewModel : ProcurementListViewModel { public ProcurementCaseListViewModel(IProcurementClientFacade f) : base(f.Cases) { } }
public sealed class ProcurementRequirementListViewModel : ProcurementListViewModel { public ProcurementRequirementListViewModel(IProcurementClientFacade f) : base(f.Requirements) { } }
public sealed class ProcurementRequirementDetailViewModel : ProcurementDetailViewModel { public ProcurementRequirementDetailViewModel(IProcurementClientFacade f) : base(f.Requirements) { } }

/// <summary>
/// A procurement case with its process overview and its document workspace. Uploads and document
/// steps run one at a time (IsBusy) and read the case's document families again afterwards.
/// </summary>
public sealed class ProcurementCaseDetailViewModel : ProcurementDetailViewModel
{
    /// <summary>
    /// Kept alongside the base's repository because the case screen also uses CaseProcess and
    /// DocumentWorkspace.
    /// </summary>
    private readonly IProcurementClientFacade facade;
    /// <summary>
    /// Set by LoadProcessAsync from the caseId it receives. That method checks only that some case
    /// is loaded, and the request is made with caseId as given.
    /// </summary>
    private ProcurementCaseProcessDto? process;
    /// <summary>
    /// Filled only by ReloadFamiliesAsync, which runs after an upload or a document action.
    /// </summary>
    private ProcurementDocumentFamilyPageDto? documentFamilies;
    public ProcurementCaseDetailViewModel(IProcurementClientFacade f) : base(f.Cases) => facade = f;
    public ProcurementCaseProcessDto? Process { get => process; private set => Set(ref process, value); }
    public ProcurementDocumentFamilyPageDto? DocumentFamilies { get => documentFamilies; private set => Set(ref documentFamilies, value); }
    /// <summary>Without a loaded case there is nothing to ask for, and no request is made.</summary>
    public Task LoadProcessAsync(Guid caseId, CancellationToken ct = default) => Resource is null ? Task.CompletedTask : RunLatestAsync(async token => Process = await facade.CaseProcess.GetAsync(caseId, token).ConfigureAwait(false), true, ct);
    /// <summary>A failed upload is thrown to the caller.</summary>
    public Task UploadAsync(ProcurementDocumentUploadDto upload, CancellationToken ct = default) => RunBusyAsync(async () => { await facade.DocumentWorkspace.UploadAsync(upload, Guid.NewGuid(), ct).ConfigureAwait(false); await ReloadFamiliesAsync(ct).ConfigureAwait(false); });
    /// <summary>
    /// Download goes straight to the repository, outside RunBusyAsync and RunLatestAsync. It
    /// changes no state here and returns the DTO to the caller.
    /// </summary>
    public Task<ProcurementDocumentDownloadDto> DownloadAsync(Guid documentId, CancellationToken ct = default) => facade.DocumentWorkspace.DownloadAsync(documentId, ct);
    /// <summary>
    /// submit sends the version to review; review and return decide the review (Accepted,
    /// ReturnedForRevision); approve and reject decide the approval (Approved, Rejected). A failure
    /// becomes Error.
    /// </summary>
    public Task DocumentActionAsync(Guid documentId, string action, string? reason, CancellationToken ct = default) => RunBusyAsync(() => RunLatestAsync(async token =>
    {
        // Any action other than submit, review or return falls to the approval branch: "approve"
        // sends Approved, and any other string, such as "reject", sends Rejected. A null reason is
        // sent as an empty string. Each review or approval call, like each upload, gets a fresh
        // key from Guid.NewGuid.
        var documents = facade.DocumentWorkspace;
        // submit sends only the document id, with no reason and no key.
        if (action == "submit") await documents.SubmitReviewAsync(documentId, token).ConfigureAwait(false);
        else if (action is "review" or "return") await documents.ReviewAsync(documentId, action == "review" ? "Accepted" : "ReturnedForRevision", reason ?? string.Empty, Guid.NewGuid(), token).ConfigureAwait(false);
        else await documents.ApproveAsync(documentId, action == "approve" ? "Approved" : "Rejected", reason ?? string.Empty, Guid.NewGuid(), token).ConfigureAwait(false);
        // The reload runs only after the action has completed and uses the run's token rather than
        // ct, so the families shown include the step just taken.
        await ReloadFamiliesAsync(token).ConfigureAwait(false);
    }, true, ct));
    /// <summary>
    /// Reads the families for the loaded case's ResourceId. With no case loaded, DocumentFamilies
    /// is left as it was. Upload calls this with the caller's ct, and document actions call it with
    /// the run token.
    /// </summary>
    private async Task ReloadFamiliesAsync(CancellationToken ct) { if (Resource is { } current) DocumentFamilies = await facade.DocumentWorkspace.ForCaseAsync(current.ResourceId, ct).ConfigureAwait(false); }
}

/// <summary>Full-text search across all procurement resources, one page at a time.</summary>
public sealed class ProcurementSearchViewModel : ProcurementViewModelBase
{
    private readonly IProcurementClientFacade facade;
    private ProcurementPageDto<ProcurementSearchResultDto>? page;
    public ProcurementSearchViewModel(IProcurementClientFacade facade) => this.facade = facade;
    /// <summary>
    /// Query is a plain property with no change notification, and SearchAsync reads it when the run
    /// executes, so it must be set before searching.
    /// </summary>
    public string Query { get; set; } = string.Empty;
    public ProcurementPageDto<ProcurementSearchResultDto>? Page { get => page; private set { if (Set(ref page, value)) DataChanged(); } }
    /// <summary>
    /// A missing page and a page with no items both count as empty, so a search with no hits shows
    /// the empty state.
    /// </summary>
    public override bool IsEmpty => Page is null || Page.Items.Count == 0;
    /// <summary>
    /// offset and limit are passed through unchanged, with defaults of 0 and 50. Each call replaces
    /// Page rather than adding to it.
    /// </summary>
    public Task SearchAsync(int offset = 0, int limit = 50, CancellationToken ct = default) => RunLatestAsync(async token => Page = await facade.Dashboard.SearchAsync(Query, offset, limit, token).ConfigureAwait(false), false, ct);
}

/// <summary>The procurement dashboard's counts per resource kind.</summary>
public sealed class ProcurementDashboardViewModel : ProcurementViewModelBase
{
    private readonly IProcurementClientFacade facade;
    private ProcurementDashboardDto? dashboard;
    public ProcurementDashboardViewModel(IProcurementClientFacade facade) => this.facade = facade;
    public ProcurementDashboardDto? Dashboard { get => dashboard; private set { if (Set(ref dashboard, value)) DataChanged(); } }
    public override bool IsEmpty => Dashboard is null;
    /// <summary>
    /// refreshing is handed to RunLatestAsync as given, while the other view models in this file
    /// pass a fixed value for that same argument.
    /// </summary>
    public Task LoadAsync(bool refreshing = false, CancellationToken ct = default) => RunLatestAsync(async token => Dashboard = await facade.Dashboard.GetAsync(token).ConfigureAwait(false), refreshing, ct);
}
