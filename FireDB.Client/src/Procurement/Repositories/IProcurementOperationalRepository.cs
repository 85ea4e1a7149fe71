/*
 * Client-side contract for day-to-day procurement work: catalog lookup and article search,
 * requirements with lines, cases that attach or detach eligible requirements, versioned
 * specifications with items and criteria, orders, suppliers, formal solicitations and order
 * documents. Reads take only ids, queries and a cancellation token, while each create, update,
 * remove and workflow step takes a caller-supplied idempotency key. Most mutations return the
 * changed resource as a ProcurementResourceDto. The solicitation calls return raw JSON or nothing,
 * and SolicitationWorkspaceAsync is the read for that state.
 */
using System.Text.Json;
using FireDB.Shared.DTOs.Procurement;

namespace FireDB.Client.Procurement.Repositories;

public interface IProcurementOperationalRepository
{
    Task<ProcurementOperationalCatalogDto> CatalogAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ProcurementArticleCatalogItemDto>> SearchArticlesAsync(string query, CancellationToken ct = default);
    /// <summary>
    /// Requirement calls address a requirement by id and a line by its own id inside it; line
    /// removal takes its own remove DTO rather than the line mutation DTO.
    /// </summary>
    Task<ProcurementResourceDto> CreateRequirementAsync(OperationalRequirementCreateDto request, Guid idempotencyKey, CancellationToken ct = default);
    Task<ProcurementResourceDto> UpdateRequirementAsync(Guid requirementId, OperationalRequirementUpdateDto request, Guid idempotencyKey, CancellationToken ct = default);
    Task<ProcurementResourceDto> AddRequirementLineAsync(Guid requirementId, OperationalRequirementLineMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
    Task<ProcurementResourceDto> UpdateRequirementLineAsync(Guid requirementId, Guid lineId, OperationalRequirementLineMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
    Task<ProcurementResourceDto> RemoveRequirementLineAsync(Guid requirementId, Guid lineId, OperationalRequirementLineRemoveDto request, Guid idempotencyKey, CancellationToken ct = default);
    /// <summary>
    /// Case creation and update return the case as a resource DTO, like the requirement calls.
    /// </summary>
    Task<ProcurementResourceDto> CreateCaseAsync(OperationalCaseCreateDto request, Guid idempotencyKey, CancellationToken ct = default);
    Task<ProcurementResourceDto> UpdateCaseAsync(Guid caseId, OperationalCaseUpdateDto request, Guid idempotencyKey, CancellationToken ct = default);
    /// <summary>
    /// Searches by free text the requirements that may be attached to the given case and returns
    /// them as a page of resources.
    /// </summary>
    Task<ProcurementPageDto<ProcurementResourceDto>> EligibleRequirementsAsync(Guid caseId, string query, CancellationToken ct = default);
    /// <summary>
    /// Attach and detach take the same mutation DTO and differ only by method.
    /// </summary>
    Task<ProcurementResourceDto> AttachRequirementAsync(Guid caseId, CaseRequirementMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
    Task<ProcurementResourceDto> DetachRequirementAsync(Guid caseId, CaseRequirementMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
    /// <summary>
    /// Specification calls address a version id rather than a specification id, and items and
    /// criteria are edited inside that version.
    /// </summary>
    Task<ProcurementResourceDto> CreateSpecificationAsync(SpecificationCreateDto request, Guid idempotencyKey, CancellationToken ct = default);
    Task<ProcurementResourceDto> UpdateSpecificationAsync(Guid versionId, SpecificationUpdateDto request, Guid idempotencyKey, CancellationToken ct = default);
    Task<ProcurementResourceDto> AddSpecificationItemAsync(Guid versionId, SpecificationItemMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
    Task<ProcurementResourceDto> UpdateSpecificationItemAsync(Guid versionId, Guid itemId, SpecificationItemMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
    /// <summary>
    /// Removing items or criteria, and publishing, take a VersionMutationDto instead of a content
    /// DTO.
    /// </summary>
    Task<ProcurementResourceDto> RemoveSpecificationItemAsync(Guid versionId, Guid itemId, VersionMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
    Task<ProcurementResourceDto> AddSpecificationCriterionAsync(Guid versionId, SpecificationCriterionMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
    Task<ProcurementResourceDto> UpdateSpecificationCriterionAsync(Guid versionId, Guid criterionId, SpecificationCriterionMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
    Task<ProcurementResourceDto> RemoveSpecificationCriterionAsync(Guid versionId, Guid criterionId, VersionMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
    Task<ProcurementResourceDto> PublishSpecificationAsync(Guid versionId, VersionMutationDto request, Guid idempotencyKey, CancellationToken ct = default);
    /// <summary>
    /// Starts a new version from the given version id, with nothing besides the idempotency key.
    /// </summary>
    Task<ProcurementResourceDto> CreateSpecificationVersionAsync(Guid versionId, Guid idempotencyKey, CancellationToken ct = default);
    Task<ProcurementResourceDto> CreateOrderAsync(OperationalOrderCreateDto request, Guid idempotencyKey, CancellationToken ct = default);
    /// <summary>
    /// Returns a catalog item rather than a resource DTO.
    /// </summary>
    Task<ProcurementCatalogItemDto> CreateSupplierAsync(OperationalSupplierCreateDto request, Guid idempotencyKey, CancellationToken ct = default);
    /// <summary>
    /// Takes a procedure id and returns a handoff result, not the solicitation itself.
    /// </summary>
    Task<ProcurementPathHandoffResultDto> PrepareFormalSolicitationAsync(Guid procedureId, Guid idempotencyKey, CancellationToken ct = default);
    Task<JsonElement> SolicitationWorkspaceAsync(Guid solicitationId, CancellationToken ct = default);
    Task UpdateSolicitationDraftAsync(Guid solicitationId, SolicitationDraftUpdateDto request, Guid idempotencyKey, CancellationToken ct = default);
    Task AddSolicitationParticipantAsync(Guid solicitationId, SolicitationParticipantCreateDto request, Guid idempotencyKey, CancellationToken ct = default);
    /// <summary>
    /// Issuing passes the expected row version as a plain integer instead of inside a DTO.
    /// </summary>
    Task IssueSolicitationAsync(Guid solicitationId, int expectedRowVersion, Guid idempotencyKey, CancellationToken ct = default);
    Task MarkSolicitationDistributedAsync(Guid solicitationId, SolicitationDistributionDto request, Guid idempotencyKey, CancellationToken ct = default);
    Task RecordSolicitationPublicationAsync(Guid solicitationId, SolicitationPublicationEvidenceDto request, Guid idempotencyKey, CancellationToken ct = default);
    /// <summary>
    /// Amendment creates a new solicitation version and returns raw JSON.
    /// </summary>
    Task<JsonElement> CreateSolicitationVersionAsync(Guid solicitationId, SolicitationAmendmentDto request, Guid idempotencyKey, CancellationToken ct = default);
    /// <summary>
    /// Cancellation addresses the procedure, not the solicitation.
    /// </summary>
    Task CancelProcedureAsync(Guid procedureId, ProcedureCancelDto request, Guid idempotencyKey, CancellationToken ct = default);
    /// <summary>
    /// Recording a received bid returns raw JSON.
    /// </summary>
    Task<JsonElement> ReceiveSolicitationBidAsync(Guid solicitationId, SolicitationBidReceiptDto request, Guid idempotencyKey, CancellationToken ct = default);
    /// <summary>
    /// Order document calls: template readiness, a preview returned in the same shape as a document
    /// download, and generation, which alone of the three takes an idempotency key.
    /// </summary>
    Task<ProcurementOrderTemplateReadinessDto> OrderTemplateReadinessAsync(Guid orderId, CancellationToken ct = default);
    Task<ProcurementDocumentDownloadDto> OrderDocumentPreviewAsync(Guid orderId, CancellationToken ct = default);
    Task<ProcurementOrderDocumentGenerationDto> GenerateOrderDocumentAsync(Guid orderId, Guid idempotencyKey, CancellationToken ct = default);
}
