using FireDB.Client.Procurement.Api;
using FireDB.Shared.DTOs.Procurement;

namespace FireDB.Services.Pim;

/// <summary>
/// Order-template administration for the documents view: the legal entities of the procurement
/// catalogue, the template versions of one legal entity, and the upload of a new DOCX version.
/// </summary>
public sealed class PimOrderTemplateAdministrationBridge(IProcurementApiClient api)
{
    public Task<ProcurementOperationalCatalogDto> CatalogAsync(CancellationToken ct) => api.GetOperationalCatalogAsync(ct);

    public Task<ProcurementOrderTemplatePageDto> ListAsync(Guid legalEntityId, CancellationToken ct = default)
        => api.GetOrderTemplatesAsync(legalEntityId, ct);

    public Task<ProcurementOrderTemplateVersionDto> UploadAsync(Guid legalEntityId, string fileName, byte[] content, CancellationToken ct = default)
        => api.UploadOrderTemplateAsync(legalEntityId, installationDefault: false, fileName, content, ct);
}
