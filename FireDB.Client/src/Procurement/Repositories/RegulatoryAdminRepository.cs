/*
 * Exposes regulatory administration to callers: reading the regulatory and rule builder catalogs,
 * simulating requests, creating admin entries by kind, diffing two profiles, previewing, creating
 * and versioning guided rules, reading a rule's detail, and loading the Germany bootstrap or
 * selecting its state. All calls go through the inherited Execute helper with arguments passed
 * unchanged to the API client.
 */
namespace FireDB.Client.Procurement.Repositories;

using System.Text.Json;
using CancellationToken = System.Threading.CancellationToken;
using Guid = System.Guid;

public sealed class RegulatoryAdminRepository(Api.IProcurementApiClient api) : ProcurementRepository, IRegulatoryAdminRepository
{
    public Task<FireDB.Shared.DTOs.Procurement.RegulatoryAdminCatalogDto> CatalogAsync(CancellationToken ct = default) => Execute(() => api.GetRegulatoryCatalogAsync(ct));
    public Task<FireDB.Shared.DTOs.Procurement.RegulatorySimulationResultDto> SimulateAsync(FireDB.Shared.DTOs.Procurement.RegulatorySimulationRequestDto request, Guid key, CancellationToken ct = default) => Execute(() => api.SimulateRegulatoryAsync(request, key, ct));
    /// <summary>
    /// The kind string and the untyped request object reach the API as given, and the result comes
    /// back as a raw JsonElement, so callers must read its shape themselves; DiffAsync likewise
    /// returns raw JSON for its two profile ids.
    /// </summary>
    public Task<JsonElement> CreateAsync(string kind, object request, Guid key, CancellationToken ct = default) => Execute(() => api.CreateRegulatoryAdminAsync(kind, request, key, ct));
    public Task<JsonElement> DiffAsync(Guid left, Guid right, CancellationToken ct = default) => Execute(() => api.DiffRegulatoryProfilesAsync(left, right, ct));
    public Task<FireDB.Shared.DTOs.Procurement.RegulatoryRuleBuilderCatalogDto> RuleBuilderCatalogAsync(CancellationToken ct = default) => Execute(() => api.GetRuleBuilderCatalogAsync(ct));
    /// <summary>
    /// Preview takes no key while CreateGuidedRuleAsync does, so a rule can be previewed with the
    /// same DTO before it is created.
    /// </summary>
    public Task<FireDB.Shared.DTOs.Procurement.GuidedRegulatoryRulePreviewDto> PreviewRuleAsync(FireDB.Shared.DTOs.Procurement.GuidedRegulatoryRuleDto request, CancellationToken ct = default) => Execute(() => api.PreviewGuidedRuleAsync(request, ct));
    /// <summary>
    /// Unlike the no-result methods in the other repositories, the API call goes straight to
    /// Execute without a lambda returning true; whatever Execute yields is awaited and discarded,
    /// leaving callers only completion or failure.
    /// </summary>
    public async System.Threading.Tasks.Task CreateGuidedRuleAsync(FireDB.Shared.DTOs.Procurement.GuidedRegulatoryRuleDto request, Guid key, CancellationToken ct = default) { await Execute(() => api.CreateGuidedRuleAsync(request, key, ct)); }
    public Task<FireDB.Shared.DTOs.Procurement.RegulatoryRuleDetailDto> RuleDetailAsync(Guid id, CancellationToken ct = default) => Execute(() => api.GetGuidedRuleDetailAsync(id, ct));
    /// <summary>
    /// A new version is tied to an existing rule id and carries a reason string, which is passed on
    /// without checks.
    /// </summary>
    public async System.Threading.Tasks.Task CreateGuidedRuleVersionAsync(Guid id, FireDB.Shared.DTOs.Procurement.GuidedRegulatoryRuleDto request, string reason, Guid key, CancellationToken ct = default) { await Execute(() => api.CreateGuidedRuleVersionAsync(id, request, reason, key, ct)); }
    public Task<FireDB.Shared.DTOs.Procurement.GermanyRegulatoryBootstrapDto> GermanyBootstrapAsync(CancellationToken ct = default) => Execute(() => api.GetGermanyRegulatoryBootstrapAsync(ct));
    /// <summary>
    /// Selecting a state returns the same bootstrap DTO type as GermanyBootstrapAsync, so callers
    /// can swap their loaded bootstrap for the result.
    /// </summary>
    public Task<FireDB.Shared.DTOs.Procurement.GermanyRegulatoryBootstrapDto> SelectGermanyStateAsync(FireDB.Shared.DTOs.Procurement.GermanyRegulatorySelectionDto request, Guid key, CancellationToken ct = default) => Execute(() => api.SelectGermanyRegulatoryStateAsync(request, key, ct));
}
