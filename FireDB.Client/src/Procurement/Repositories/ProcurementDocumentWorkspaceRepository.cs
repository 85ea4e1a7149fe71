/*
 * Gives callers the procurement document workspace: listing document families for a case, a
 * resource or a regulatory source, loading one family, uploading and downloading documents, moving
 * documents through review and approval, and resolving a document requirement by marking it not
 * required or by choosing a structured specification or an existing document. Each method forwards
 * its arguments unchanged to one API client call and runs it through the inherited Execute helper.
 */
namespace FireDB.Client.Procurement.Repositories;

using CancellationToken = System.Threading.CancellationToken;
using Guid = System.Guid;

public sealed class ProcurementDocumentWorkspaceRepository(Api.IProcurementApiClient api) : ProcurementRepository, IProcurementDocumentWorkspaceRepository
{
    public Task<FireDB.Shared.DTOs.Procurement.ProcurementDocumentFamilyPageDto> ForCaseAsync(Guid id, CancellationToken ct = default) => Execute(() => api.GetCaseDocumentFamiliesAsync(id, ct));
    /// <summary>
    /// Unlike the other listing methods, the target is named by a free-form type string plus an id;
    /// the string is not checked here and reaches the API as given.
    /// </summary>
    public Task<FireDB.Shared.DTOs.Procurement.ProcurementDocumentFamilyPageDto> ForResourceAsync(string targetType, Guid id, CancellationToken ct = default) => Execute(() => api.GetResourceDocumentFamiliesAsync(targetType, id, ct));
    public Task<FireDB.Shared.DTOs.Procurement.ProcurementDocumentFamilyPageDto> ForRegulatorySourceAsync(Guid id, CancellationToken ct = default) => Execute(() => api.GetRegulatorySourceDocumentFamiliesAsync(id, ct));
    public Task<FireDB.Shared.DTOs.Procurement.ProcurementDocumentFamilyDto> FamilyAsync(Guid id, CancellationToken ct = default) => Execute(() => api.GetDocumentFamilyAsync(id, ct));
    /// <summary>
    /// Upload takes a key, while download and the read methods do not; among the writing methods
    /// only SubmitReviewAsync has no key.
    /// </summary>
    public Task<FireDB.Shared.DTOs.Procurement.ProcurementDocumentFamilyDto> UploadAsync(FireDB.Shared.DTOs.Procurement.ProcurementDocumentUploadDto value, Guid key, CancellationToken ct = default) => Execute(() => api.UploadDocumentAsync(value, key, ct));
    public Task<FireDB.Shared.DTOs.Procurement.ProcurementDocumentDownloadDto> DownloadAsync(Guid id, CancellationToken ct = default) => Execute(() => api.DownloadDocumentAsync(id, ct));
    /// <summary>
    /// The API call returns no value, so the lambda returns true to fit Execute; that value is
    /// thrown away and callers observe only completion or failure.
    /// </summary>
    public async System.Threading.Tasks.Task SubmitReviewAsync(Guid id, CancellationToken ct = default) { await Execute(async () => { await api.SubmitDocumentForReviewAsync(id, ct); return true; }); }
    /// <summary>
    /// The decision and reason strings for review and approval are not validated here and go to the
    /// API exactly as passed.
    /// </summary>
    public async System.Threading.Tasks.Task ReviewAsync(Guid id, string decision, string reason, Guid key, CancellationToken ct = default) { await Execute(async () => { await api.ReviewDocumentAsync(id, decision, reason, key, ct); return true; }); }
    public async System.Threading.Tasks.Task ApproveAsync(Guid id, string decision, string reason, Guid key, CancellationToken ct = default) { await Execute(async () => { await api.ApproveDocumentAsync(id, decision, reason, key, ct); return true; }); }
    public async System.Threading.Tasks.Task MarkNotRequiredAsync(Guid id, string reason, Guid key, CancellationToken ct = default) { await Execute(async () => { await api.MarkDocumentRequirementNotRequiredAsync(id, reason, key, ct); return true; }); }
    /// <summary>
    /// The id here is the same requirement id that the two Select methods below take along with the
    /// chosen specification version or document.
    /// </summary>
    public Task<System.Collections.Generic.IReadOnlyList<FireDB.Shared.DTOs.Procurement.ProcurementStructuredSpecificationCandidateDto>> StructuredSpecificationsAsync(Guid id, CancellationToken ct = default) => Execute(() => api.GetDocumentRequirementStructuredSpecificationsAsync(id, ct));
    public async System.Threading.Tasks.Task SelectStructuredSpecificationAsync(Guid id, Guid specificationVersionId, Guid key, CancellationToken ct = default) { await Execute(async () => { await api.SelectDocumentRequirementStructuredSpecificationAsync(id, specificationVersionId, key, ct); return true; }); }
    public async System.Threading.Tasks.Task SelectExistingDocumentAsync(Guid id, Guid documentId, Guid key, CancellationToken ct = default) { await Execute(async () => { await api.SelectDocumentRequirementExistingDocumentAsync(id, documentId, key, ct); return true; }); }
}
