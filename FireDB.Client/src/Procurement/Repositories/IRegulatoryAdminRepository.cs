/*
 * Administration contract for regulatory content: a catalog, simulation, raw creation and diffing
 * of resources, a guided rule builder with catalog, preview, creation, detail and amendment, and a
 * bootstrap for choosing a German state. Simulation and each create or select call take an
 * idempotency key; preview, diff and the reads do not.
 */
using System.Text.Json;
using FireDB.Shared.DTOs.Procurement;

namespace FireDB.Client.Procurement.Repositories;

public interface IRegulatoryAdminRepository
{
    Task<RegulatoryAdminCatalogDto> CatalogAsync(CancellationToken ct = default);
    Task<RegulatorySimulationResultDto> SimulateAsync(RegulatorySimulationRequestDto request, Guid idempotencyKey, CancellationToken ct = default);
    /// <summary>
    /// Untyped create: the kind is a string, the request is typed as object and the response is raw
    /// JSON.
    /// </summary>
    Task<JsonElement> CreateAsync(string resourceKind, object request, Guid idempotencyKey, CancellationToken ct = default);
    Task<JsonElement> DiffAsync(Guid left, Guid right, CancellationToken ct = default);
    Task<RegulatoryRuleBuilderCatalogDto> RuleBuilderCatalogAsync(CancellationToken ct = default);
    Task<GuidedRegulatoryRulePreviewDto> PreviewRuleAsync(GuidedRegulatoryRuleDto request, CancellationToken ct = default);
    Task CreateGuidedRuleAsync(GuidedRegulatoryRuleDto request, Guid idempotencyKey, CancellationToken ct = default);
    Task<RegulatoryRuleDetailDto> RuleDetailAsync(Guid ruleDefinitionId, CancellationToken ct = default);
    /// <summary>
    /// Adds a new guided version to an existing rule definition and requires an amendment reason.
    /// </summary>
    Task CreateGuidedRuleVersionAsync(Guid ruleDefinitionId, GuidedRegulatoryRuleDto request, string amendmentReason,
        Guid idempotencyKey, CancellationToken ct = default);
    Task<GermanyRegulatoryBootstrapDto> GermanyBootstrapAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the same bootstrap type as GermanyBootstrapAsync.
    /// </summary>
    Task<GermanyRegulatoryBootstrapDto> SelectGermanyStateAsync(GermanyRegulatorySelectionDto request,
        Guid idempotencyKey, CancellationToken ct = default);
}
