/*
 * Declares the asynchronous contract for calling the procurement service; every method takes an
 * optional CancellationToken that defaults to none. Each call returns a typed DTO, a raw
 * JsonElement, or nothing. Most calls are keyed by the Guid of the case, procedure, solicitation,
 * document, order, requirement, specification version or rule they act on. A generic group reaches
 * any resource family through a resourceKind string instead. A Guid idempotencyKey goes with most
 * calls that send data, and read calls take none. By the usual meaning of such a key, a caller
 * makes one per user action and reuses it when retrying that action.
 */
using FireDB.Client.Procurement.Caching;
using FireDB.Client.Procurement.Errors;
using FireDB.Client.Procurement.Repositories;
using FireDB.Shared.DTOs.Platform;
using FireDB.Shared.DTOs.Procurement;
using System.Net.Http.Json;
using System.Text.Json;

namespace FireDB.Client.Procurement.Api
{
    /// <summary>
    /// Members fall into groups: case path and control calls, solicitation and procedure steps,
    /// generic resource access by kind, regulatory administration, document and order-template
    /// handling, and operational editing of requirements, cases, specifications, orders and
    /// suppliers.
    /// </summary>
    public interface IProcurementApiClient
    {
        Task<ProcurementDashboardDto> GetDashboardAsync(CancellationToken ct = default);
        Task<ProcurementCaseProcessDto> GetCaseProcessAsync(Guid caseId, CancellationToken ct = default);
        Task<ProcurementPathReadinessDto> GetProcurementPathAsync(Guid caseId, CancellationToken ct = default);
        /// <summary>
        /// Evaluating and applying regulatory requirements take no request body, only the case id
        /// and a key. They return the same readiness shape as GetProcurementPathAsync, so the
        /// result can be shown without a separate read.
        /// </summary>
        Task<ProcurementPathReadinessDto> EvaluateCaseRegulatoryAsync(Guid caseId, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementPathReadinessDto> ApplyCaseRegulatoryRequirementsAsync(Guid caseId, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementPathReadinessDto> UpdateCaseControlInputsAsync(Guid caseId, ProcurementCaseControlInputDto request, Guid idempotencyKey, CancellationToken ct = default);
        /// <summary>
        /// Confirming a path yields a decision record, while starting the handoff yields a handoff
        /// result; each takes its own request DTO alongside the case id.
        /// </summary>
        Task<ProcurementPathDecisionDto> ConfirmProcurementPathAsync(Guid caseId, ProcurementPathConfirmDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementPathHandoffResultDto> StartProcurementPathHandoffAsync(Guid caseId, ProcurementPathHandoffDto request, Guid idempotencyKey, CancellationToken ct = default);
        /// <summary>
        /// This call is keyed by procedure id rather than case id, yet returns the same handoff
        /// result type as StartProcurementPathHandoffAsync.
        /// </summary>
        Task<ProcurementPathHandoffResultDto> PrepareFormalSolicitationAsync(Guid procedureId, Guid idempotencyKey, CancellationToken ct = default);
        /// <summary>
        /// From here through ReceiveSolicitationBidAsync the responses are raw JsonElement values.
        /// Callers read fields by name with no compile-time check, so a renamed field surfaces only
        /// at run time.
        /// </summary>
        Task<JsonElement> GetSolicitationWorkspaceAsync(Guid solicitationId, CancellationToken ct = default);
        Task<JsonElement> UpdateSolicitationDraftAsync(Guid solicitationId, SolicitationDraftUpdateDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<JsonElement> AddSolicitationParticipantAsync(Guid solicitationId, SolicitationParticipantCreateDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<JsonElement> IssueSolicitationAsync(Guid solicitationId, SolicitationIssueDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<JsonElement> MarkSolicitationDistributedAsync(Guid solicitationId, SolicitationDistributionDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<JsonElement> RecordSolicitationPublicationAsync(Guid solicitationId, SolicitationPublicationEvidenceDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<JsonElement> CreateSolicitationVersionAsync(Guid solicitationId, SolicitationAmendmentDto request, Guid idempotencyKey, CancellationToken ct = default);
        /// <summary>
        /// This cancellation takes a procedure id, not a solicitation id, although it sits among
        /// the solicitation calls.
        /// </summary>
        Task<JsonElement> CancelProcedureAsync(Guid procedureId, ProcedureCancelDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<JsonElement> ReceiveSolicitationBidAsync(Guid solicitationId, SolicitationBidReceiptDto request, Guid idempotencyKey, CancellationToken ct = default);
        /// <summary>
        /// The three Decide methods share one request type and one result type and differ only in
        /// the control they name, so one form model can drive all three.
        /// </summary>
        Task<ProcurementControlDecisionResultDto> DecideFinanceAsync(Guid caseId, ProcurementControlDecisionRequestDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementControlDecisionResultDto> DecideAuthorizationAsync(Guid caseId, ProcurementControlDecisionRequestDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementControlDecisionResultDto> DecideExceptionAsync(Guid caseId, ProcurementControlDecisionRequestDto request, Guid idempotencyKey, CancellationToken ct = default);
        /// <summary>
        /// Declaring an exception or a conflict completes with no value. To see the change, a
        /// caller has to read the case again, for example through GetCaseProcessAsync.
        /// </summary>
        Task DeclareExceptionAsync(Guid caseId, ProcurementExceptionRequestDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task SelfDeclareConflictAsync(Guid caseId, ProcurementConflictRequestDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<PimPersonalDashboardDto> GetPersonalDashboardAsync(CancellationToken ct = default);
        /// <summary>
        /// When omitted, offset is 0 and limit is 50. Here query is not declared nullable, unlike
        /// the query of EligibleRequirementsAsync.
        /// </summary>
        Task<ProcurementPageDto<ProcurementSearchResultDto>> SearchAsync(string query, int offset = 0, int limit = 50, CancellationToken ct = default);
        /// <summary>
        /// Resource families are named by a plain string here and in the calls that follow, so the
        /// compiler does not catch a misspelled kind.
        /// </summary>
        Task<ProcurementPageDto<ProcurementResourceDto>> ListAsync(string resourceKind, ProcurementQuery query, CancellationToken ct = default);
        Task<ProcurementResourceDto> GetAsync(string resourceKind, Guid resourceId, CancellationToken ct = default);
        Task<ProcurementPageDto<ProcurementTimelineEntryDto>> GetTimelineAsync(string resourceKind, Guid resourceId, int offset = 0, int limit = 50, CancellationToken ct = default);
        Task<ProcurementBidDetailDto> GetBidAsync(Guid bidId, CancellationToken ct = default);
        Task<RegulatoryExplainabilityDto> ExplainRegulatoryDecisionAsync(Guid snapshotId, CancellationToken ct = default);
        /// <summary>
        /// Both the resource kind and the action are plain strings, sent with a command DTO and an
        /// idempotency key. The call returns the resource DTO rather than a separate result type.
        /// </summary>
        Task<ProcurementResourceDto> ExecuteAsync(string resourceKind, Guid resourceId, string action, ProcurementCommandDto command, Guid idempotencyKey, CancellationToken ct = default);
        Task<RegulatoryAdminCatalogDto> GetRegulatoryCatalogAsync(CancellationToken ct = default);
        Task<RegulatorySimulationResultDto> SimulateRegulatoryAsync(RegulatorySimulationRequestDto request, Guid idempotencyKey, CancellationToken ct = default);
        /// <summary>
        /// The request is typed as object, so nothing at compile time ties its shape to
        /// resourceKind. The answer comes back as raw JSON.
        /// </summary>
        Task<JsonElement> CreateRegulatoryAdminAsync(string resourceKind, object request, Guid idempotencyKey, CancellationToken ct = default);
        Task<JsonElement> DiffRegulatoryProfilesAsync(Guid left, Guid right, CancellationToken ct = default);
        Task<RegulatoryRuleBuilderCatalogDto> GetRuleBuilderCatalogAsync(CancellationToken ct = default);
        /// <summary>
        /// Preview takes the same GuidedRegulatoryRuleDto as CreateGuidedRuleAsync but no
        /// idempotency key, so one draft object can be previewed and then created.
        /// </summary>
        Task<GuidedRegulatoryRulePreviewDto> PreviewGuidedRuleAsync(GuidedRegulatoryRuleDto request, CancellationToken ct = default);
        Task<JsonElement> CreateGuidedRuleAsync(GuidedRegulatoryRuleDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<RegulatoryRuleDetailDto> GetGuidedRuleDetailAsync(Guid ruleDefinitionId, CancellationToken ct = default);
        /// <summary>
        /// A new rule version needs the definition id, the full rule DTO and a separate
        /// amendmentReason string.
        /// </summary>
        Task<JsonElement> CreateGuidedRuleVersionAsync(Guid ruleDefinitionId, GuidedRegulatoryRuleDto request, string amendmentReason, Guid idempotencyKey, CancellationToken ct = default);
        Task<GermanyRegulatoryBootstrapDto> GetGermanyRegulatoryBootstrapAsync(CancellationToken ct = default);
        /// <summary>
        /// Selection returns the same bootstrap DTO as the read above, so its result can replace
        /// the one read earlier.
        /// </summary>
        Task<GermanyRegulatoryBootstrapDto> SelectGermanyRegulatoryStateAsync(GermanyRegulatorySelectionDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<UserTaskPageDto> GetMyTasksAsync(CancellationToken ct = default);
        /// <summary>
        /// Document families can be fetched by case, by a target given as a type string plus id, or
        /// by regulatory source. All three return the same page type.
        /// </summary>
        Task<ProcurementDocumentFamilyPageDto> GetCaseDocumentFamiliesAsync(Guid caseId, CancellationToken ct = default);
        Task<ProcurementDocumentFamilyPageDto> GetResourceDocumentFamiliesAsync(string targetType, Guid targetId, CancellationToken ct = default);
        Task<ProcurementDocumentFamilyPageDto> GetRegulatorySourceDocumentFamiliesAsync(Guid sourceId, CancellationToken ct = default);
        Task<ProcurementDocumentFamilyDto> GetDocumentFamilyAsync(Guid familyId, CancellationToken ct = default);
        /// <summary>
        /// Upload answers with the document family, not with the single document.
        /// </summary>
        Task<ProcurementDocumentFamilyDto> UploadDocumentAsync(ProcurementDocumentUploadDto upload, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementDocumentDownloadDto> DownloadDocumentAsync(Guid documentId, CancellationToken ct = default);
        Task<ProcurementOrderTemplateReadinessDto> GetOrderTemplateReadinessAsync(Guid orderId, CancellationToken ct = default);
        Task<ProcurementDocumentDownloadDto> GetOrderDocumentPreviewAsync(Guid orderId, CancellationToken ct = default);
        Task<ProcurementOrderTemplatePageDto> GetOrderTemplatesAsync(Guid? legalEntityId, CancellationToken ct = default);
        /// <summary>
        /// The template arrives as a filename plus a byte array held wholly in memory. Unlike
        /// GenerateOrderDocumentAsync, this call takes no idempotency key.
        /// </summary>
        Task<ProcurementOrderTemplateVersionDto> UploadOrderTemplateAsync(Guid? legalEntityId, bool installationDefault, string filename, byte[] content, CancellationToken ct = default);
        Task<ProcurementOrderDocumentGenerationDto> GenerateOrderDocumentAsync(Guid orderId, Guid idempotencyKey, CancellationToken ct = default);
        Task<JsonElement> GetDocumentFieldCatalogAsync(CancellationToken ct = default);
        /// <summary>
        /// Values may be null, so a key can be sent without a field name. This call also takes no
        /// idempotency key.
        /// </summary>
        Task<JsonElement> ConfigureOrderTemplateMappingAsync(Guid templateVersionId, IReadOnlyDictionary<string, string?> mappings, CancellationToken ct = default);
        /// <summary>
        /// Submission carries only the document id: no decision, reason or idempotency key, unlike
        /// the review and approval calls below.
        /// </summary>
        Task SubmitDocumentForReviewAsync(Guid documentId, CancellationToken ct = default);
        /// <summary>
        /// Review and approval share one signature. Because decision is a free string, the type
        /// does not limit which values a caller sends.
        /// </summary>
        Task ReviewDocumentAsync(Guid documentId, string decision, string reason, Guid idempotencyKey, CancellationToken ct = default);
        Task ApproveDocumentAsync(Guid documentId, string decision, string reason, Guid idempotencyKey, CancellationToken ct = default);
        Task MarkDocumentRequirementNotRequiredAsync(Guid requirementInstanceId, string reason, Guid idempotencyKey, CancellationToken ct = default);
        /// <summary>
        /// Two Select calls follow for the same requirement instance: one takes a specification
        /// version id, the other an existing document id.
        /// </summary>
        Task<IReadOnlyList<ProcurementStructuredSpecificationCandidateDto>> GetDocumentRequirementStructuredSpecificationsAsync(Guid requirementInstanceId, CancellationToken ct = default);
        Task SelectDocumentRequirementStructuredSpecificationAsync(Guid requirementInstanceId, Guid specificationVersionId, Guid idempotencyKey, CancellationToken ct = default);
        Task SelectDocumentRequirementExistingDocumentAsync(Guid requirementInstanceId, Guid documentId, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementOperationalCatalogDto> GetOperationalCatalogAsync(CancellationToken ct = default);
        Task<IReadOnlyList<ProcurementArticleCatalogItemDto>> SearchOperationalArticlesAsync(string query, CancellationToken ct = default);
        /// <summary>
        /// The operational calls down to CreateOrderAsync return ProcurementResourceDto, or a page
        /// of them for EligibleRequirementsAsync. CreateSupplierAsync is the exception and returns
        /// a catalog item.
        /// </summary>
        Task<ProcurementResourceDto> CreateRequirementAsync(OperationalRequirementCreateDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementResourceDto> UpdateRequirementAsync(Guid requirementId, OperationalRequirementUpdateDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementResourceDto> AddRequirementLineAsync(Guid requirementId, OperationalRequirementLineMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
        /// <summary>
        /// Line edits need both the requirement id and the line id. Removal uses its own remove DTO
        /// rather than the mutation DTO.
        /// </summary>
        Task<ProcurementResourceDto> UpdateRequirementLineAsync(Guid requirementId, Guid lineId, OperationalRequirementLineMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementResourceDto> RemoveRequirementLineAsync(Guid requirementId, Guid lineId, OperationalRequirementLineRemoveDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementResourceDto> CreateCaseAsync(OperationalCaseCreateDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementResourceDto> UpdateCaseAsync(Guid caseId, OperationalCaseUpdateDto request, Guid idempotencyKey, CancellationToken ct = default);
        /// <summary>
        /// Here query is nullable, so null may be passed, and the call takes no idempotency key.
        /// </summary>
        Task<ProcurementPageDto<ProcurementResourceDto>> EligibleRequirementsAsync(Guid caseId, string? query, CancellationToken ct = default);
        Task<ProcurementResourceDto> AttachRequirementAsync(Guid caseId, CaseRequirementMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementResourceDto> DetachRequirementAsync(Guid caseId, CaseRequirementMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementResourceDto> CreateSpecificationAsync(SpecificationCreateDto request, Guid idempotencyKey, CancellationToken ct = default);
        /// <summary>
        /// Specification edits are keyed by version id, so each change targets one specific
        /// version.
        /// </summary>
        Task<ProcurementResourceDto> UpdateSpecificationAsync(Guid versionId, SpecificationUpdateDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementResourceDto> AddSpecificationItemAsync(Guid versionId, SpecificationItemMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementResourceDto> UpdateSpecificationItemAsync(Guid versionId, Guid itemId, SpecificationItemMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
        /// <summary>
        /// Item and criterion removals, like publishing, take a VersionMutationDto instead of the
        /// item or criterion DTO.
        /// </summary>
        Task<ProcurementResourceDto> RemoveSpecificationItemAsync(Guid versionId, Guid itemId, VersionMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementResourceDto> AddSpecificationCriterionAsync(Guid versionId, SpecificationCriterionMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementResourceDto> UpdateSpecificationCriterionAsync(Guid versionId, Guid criterionId, SpecificationCriterionMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementResourceDto> RemoveSpecificationCriterionAsync(Guid versionId, Guid criterionId, VersionMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementResourceDto> PublishSpecificationAsync(Guid versionId, VersionMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
        /// <summary>
        /// A new version needs only the existing version id and a key, with no request body.
        /// </summary>
        Task<ProcurementResourceDto> CreateSpecificationVersionAsync(Guid versionId, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementResourceDto> CreateOrderAsync(OperationalOrderCreateDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementCatalogItemDto> CreateSupplierAsync(OperationalSupplierCreateDto request, Guid idempotencyKey, CancellationToken ct = default);
    }
}
