/*
 * Client-side contract for procurement documents grouped into families. Pages of families are read
 * for a case, for any resource named by a type string and id, or for a regulatory source, and a
 * single family is loaded by id. Upload returns the updated family, and documents are submitted,
 * reviewed and approved, with a decision and reason on the last two. A requirement instance can be
 * settled by marking it not required, choosing a structured specification or reusing an existing
 * document.
 */
using FireDB.Shared.DTOs.Procurement;

namespace FireDB.Client.Procurement.Repositories;

public interface IProcurementDocumentWorkspaceRepository
{
    Task<ProcurementDocumentFamilyPageDto> ForCaseAsync(Guid caseId, CancellationToken ct = default);
    /// <summary>
    /// The target is named by a free type string plus an id, so one call covers any kind of
    /// resource.
    /// </summary>
    Task<ProcurementDocumentFamilyPageDto> ForResourceAsync(string targetType, Guid targetId, CancellationToken ct = default);
    Task<ProcurementDocumentFamilyPageDto> ForRegulatorySourceAsync(Guid sourceId, CancellationToken ct = default);
    Task<ProcurementDocumentFamilyDto> FamilyAsync(Guid familyId, CancellationToken ct = default);
    Task<ProcurementDocumentFamilyDto> UploadAsync(ProcurementDocumentUploadDto upload, Guid idempotencyKey, CancellationToken ct = default);
    Task<ProcurementDocumentDownloadDto> DownloadAsync(Guid documentId, CancellationToken ct = default);
    Task SubmitReviewAsync(Guid documentId, CancellationToken ct = default);
    Task ReviewAsync(Guid documentId, string decision, string reason, Guid idempotencyKey, CancellationToken ct = default);
    Task ApproveAsync(Guid documentId, string decision, string reason, Guid idempotencyKey, CancellationToken ct = default);
    Task MarkNotRequiredAsync(Guid requirementInstanceId, string reason, Guid idempotencyKey, CancellationToken ct = default);
    /// <summary>
    /// Lists structured specification candidates for one requirement instance; the chosen version
    /// id goes to SelectStructuredSpecificationAsync for the same instance.
    /// </summary>
    Task<IReadOnlyList<ProcurementStructuredSpecificationCandidateDto>> StructuredSpecificationsAsync(Guid requirementInstanceId, CancellationToken ct = default);
    Task SelectStructuredSpecificationAsync(Guid requirementInstanceId, Guid specificationVersionId, Guid idempotencyKey, CancellationToken ct = default);
    Task SelectExistingDocumentAsync(Guid requirementInstanceId, Guid documentId, Guid idempotencyKey, CancellationToken ct = default);
}
