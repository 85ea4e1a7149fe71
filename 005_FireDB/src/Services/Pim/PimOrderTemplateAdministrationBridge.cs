using FireDB.Client.Procurement.Api;
using FireDB.Shared.DTOs.Procurement;

namespace FireDB.Services.Pim;

/// <summary>
/// The procurement order templates (DOCX) as the document administration manages them: the legal
/// entities to choose from, the template versions of one legal entity, and the upload of a new
/// version, which the server makes the active one.
/// </summary>
public sealed class PimOrderTemplateAdministrationBridge(IProcurementApiClient api)
{
    /// <summary>The operational catalog; its LegalEntities are the template owners.</summary>
    public Task<ProcurementOperationalCatalogDto> CatalogAsync(CancellationToken ct = default)
        => api.GetOperationalCatalogAsync(ct);

    public Task<ProcurementOrderTemplatePageDto> ListAsync(Guid legalEntityId, CancellationToken ct = default)
        => api.GetOrderTemplatesAsync(legalEntityId, ct);

    /// <summary>Uploads a template for the legal entity (not as the installation default).</summary>
    public Task<ProcurementOrderTemplateVersionDto> UploadAsync(Guid legalEntityId, string fileName, byte[] content, CancellationToken ct = default)
        => api.UploadOrderTemplateAsync(legalEntityId, installationDefault: false, fileName, content, ct);
}
