/*
 * Repositories that pages use to reach the procurement API, with every call routed through
 * Execute, which they inherit from ProcurementRepository. ProcurementResourceRepository serves any
 * resource kind named by a string. It caches single-record reads against a session revision and
 * clears that entry after a command succeeds. The bid and regulatory subclasses fix the kind and
 * add their own reads. The dashboard and operational repositories hold no cache and pass each call
 * straight to the API client, forwarding a Guid key on writes.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using FireDB.Shared.DTOs.Procurement;
using FireDB.Client.Procurement.Api;
using FireDB.Client.Procurement.Caching;

// Procurement repositories. Pages depend on these contracts only.
namespace FireDB.Client.Procurement.Repositories
{
    /// <summary>Generic governed-resource access.</summary>
    public class ProcurementResourceRepository : ProcurementRepository, IProcurementResourceRepository
    {
        /// <summary>
        /// Kinds that GetAsync neither reads from nor writes to the cache. The default HashSet
        /// comparer is ordinal and case-sensitive, so the kind must match these strings exactly,
        /// for example "bids" and not "Bids".
        /// </summary>
        private static readonly IReadOnlySet<string> NeverCache = new HashSet<string>(new[] { "bids", "documents", "regulatory-decisions" });
        /// <summary>
        /// Shared entry store keyed by "kind/id". Only GetAsync reads and writes it, and only
        /// ExecuteAsync clears entries.
        /// </summary>
        private readonly IProcurementClientCache cache;
        /// <summary>
        /// Supplies CurrentRevision, which is passed with the key on every cache lookup and store.
        /// </summary>
        private readonly IProcurementSessionRevision session;
        /// <summary>
        /// Serves as the API path argument, the cache key prefix, and the value checked against
        /// NeverCache and ProcurementRoutes.TimelineKinds.
        /// </summary>
        public string ResourceKind { get; }
        protected IProcurementApiClient Api { get; }
        public ProcurementResourceRepository(string resourceKind, IProcurementApiClient api, IProcurementClientCache cache, IProcurementSessionRevision session)
        { ResourceKind = resourceKind; Api = api; this.cache = cache; this.session = session; }
        /// <summary>
        /// Lists never use the cache, so every call goes to the API with the query unchanged.
        /// </summary>
        public Task<ProcurementPageDto<ProcurementResourceDto>> ListAsync(ProcurementQuery query, CancellationToken ct = default) => Execute(() => Api.ListAsync(ResourceKind, query, ct));
        public Task<ProcurementResourceDto> GetAsync(Guid id, bool forceRefresh = false, CancellationToken ct = default) => Execute(async () =>
        {
            // The "D" format gives the hyphenated 36-character form, so kind "requirements" yields
            // a key such as "requirements/3f2504e0-4f89-11d3-9a0c-0305e82c3301". ExecuteAsync
            // builds the same format, so its invalidation hits this entry.
            var key = $"{ResourceKind}/{id:D}";
            // forceRefresh only skips the lookup. The fetched record is still stored below, so a
            // forced read also refreshes the cache for later normal reads.
            if (!forceRefresh && !NeverCache.Contains(ResourceKind) && cache.TryGet(key, session.CurrentRevision, out ProcurementResourceDto cached)) return cached;
            var revision = session.CurrentRevision;
            // ConfigureAwait(false) lets the rest of the method run on any thread, since nothing
            // after it needs the caller's context.
            var fresh = await Api.GetAsync(ResourceKind, id, ct).ConfigureAwait(false);
            // A sealed record is fetched fresh on every read and never stored. The never-cache
            // kinds (bids, documents and regulatory decisions) are also always read from the API.
            // The entry is stored under the revision current when the request was sent.
            if (!NeverCache.Contains(ResourceKind) && !fresh.Sealed) cache.Set(key, revision, fresh);
            return fresh;
        });
        /// <summary>
        /// An unsupported kind gets a faulted task instead of a synchronous throw, so the
        /// NotSupportedException surfaces only when the caller awaits, and it bypasses Execute.
        /// Supported kinds pass offset (default 0) and limit (default 50) through unchanged, and
        /// timelines are never cached.
        /// </summary>
        public Task<ProcurementPageDto<ProcurementTimelineEntryDto>> TimelineAsync(Guid id, int offset = 0, int limit = 50, CancellationToken ct = default) =>
            !ProcurementRoutes.TimelineKinds.Contains(ResourceKind)
                ? Task.FromException<ProcurementPageDto<ProcurementTimelineEntryDto>>(new NotSupportedException($"{ResourceKind} has no timeline."))
                : Execute(() => Api.GetTimelineAsync(ResourceKind, id, offset, limit, ct));
        /// <summary>
        /// Sends expectedRowVersion and reason as a ProcurementCommandDto and forwards
        /// idempotencyKey unchanged. If the API call throws, the invalidation below never runs and
        /// any cached entry stays. The returned record is not stored, so the next GetAsync fetches
        /// it from the API.
        /// </summary>
        public Task<ProcurementResourceDto> ExecuteAsync(Guid id, string action, int expectedRowVersion, string reason, Guid idempotencyKey, CancellationToken ct = default) => Execute(async () =>
        {
            var result = await Api.ExecuteAsync(ResourceKind, id, action, new ProcurementCommandDto(expectedRowVersion, reason), idempotencyKey, ct).ConfigureAwait(false);
            cache.Invalidate($"{ResourceKind}/{id:D}");   // never serve a pre-command snapshot on back-navigation
            return result;
        });
    }

    /// <summary>
    /// Fixed to kind "bids", which is in NeverCache, so the inherited GetAsync always calls the
    /// API. GetBidAsync returns the fuller bid detail DTO, also uncached.
    /// </summary>
    public sealed class ProcurementBidRepository : ProcurementResourceRepository, IProcurementBidRepository
    {
        /// <summary>
        /// Passing the kind to the base sets ResourceKind, which decides the cache exclusion and
        /// the timeline check.
        /// </summary>
        public ProcurementBidRepository(IProcurementApiClient api, IProcurementClientCache cache, IProcurementSessionRevision session) : base("bids", api, cache, session) { }
        public Task<ProcurementBidDetailDto> GetBidAsync(Guid id, CancellationToken ct = default) => Execute(() => Api.GetBidAsync(id, ct));
    }

    /// <summary>
    /// Fixed to kind "regulatory-decisions", which is in NeverCache, so reads of decisions always
    /// reach the API.
    /// </summary>
    public sealed class ProcurementRegulatoryRepository : ProcurementResourceRepository, IProcurementRegulatoryRepository
    {
        public ProcurementRegulatoryRepository(IProcurementApiClient api, IProcurementClientCache cache, IProcurementSessionRevision session) : base("regulatory-decisions", api, cache, session) { }
        /// <summary>
        /// Returns the explanation DTO for one decision straight from the API, with nothing stored.
        /// </summary>
        public Task<RegulatoryExplainabilityDto> ExplainAsync(Guid id, CancellationToken ct = default) => Execute(() => Api.ExplainRegulatoryDecisionAsync(id, ct));
    }

    /// <summary>
    /// Holds no cache or session, so each dashboard, personal dashboard or search call reaches the
    /// API every time.
    /// </summary>
    public sealed class ProcurementDashboardRepository : ProcurementRepository, IProcurementDashboardRepository
    {
        private IProcurementApiClient api;
        public ProcurementDashboardRepository(IProcurementApiClient api) { this.api = api; }
        public Task<ProcurementDashboardDto> GetAsync(CancellationToken ct = default) => Execute(() => api.GetDashboardAsync(ct));
        public Task<PimPersonalDashboardDto> GetPersonalAsync(CancellationToken ct = default) => Execute(() => api.GetPersonalDashboardAsync(ct));
        /// <summary>
        /// The search text, offset (default 0) and limit (default 50) are passed through unchanged.
        /// </summary>
        public Task<ProcurementPageDto<ProcurementSearchResultDto>> SearchAsync(string query, int offset = 0, int limit = 50, CancellationToken ct = default) => Execute(() => api.SearchAsync(query, offset, limit, ct));
    }

    /// <summary>Operational PIM surface.</summary>
    public sealed class ProcurementOperationalRepository : ProcurementRepository, IProcurementOperationalRepository
    {
        private IProcurementApiClient api;
        /// <summary>
        /// The client is the only state, so calls on one instance share nothing else.
        /// </summary>
        public ProcurementOperationalRepository(IProcurementApiClient api) { this.api = api; }
        public Task<ProcurementOperationalCatalogDto> CatalogAsync(CancellationToken ct = default) => Execute(() => api.GetOperationalCatalogAsync(ct));
        public Task<IReadOnlyList<ProcurementArticleCatalogItemDto>> SearchArticlesAsync(string query, CancellationToken ct = default) => Execute(() => api.SearchOperationalArticlesAsync(query, ct));
        /// <summary>
        /// Each write forwards k, a Guid, unchanged to the API client. This class holds no cache,
        /// so these writes leave any entry cached by ProcurementResourceRepository in place until
        /// it is refreshed or invalidated there.
        /// </summary>
        public Task<ProcurementResourceDto> CreateRequirementAsync(OperationalRequirementCreateDto x, Guid k, CancellationToken ct = default) => Execute(() => api.CreateRequirementAsync(x, k, ct));
        public Task<ProcurementResourceDto> UpdateRequirementAsync(Guid id, OperationalRequirementUpdateDto x, Guid k, CancellationToken ct = default) => Execute(() => api.UpdateRequirementAsync(id, x, k, ct));
        public Task<ProcurementResourceDto> AddRequirementLineAsync(Guid id, OperationalRequirementLineMutationDto x, Guid k, CancellationToken ct = default) => Execute(() => api.AddRequirementLineAsync(id, x, k, ct));
        public Task<ProcurementResourceDto> UpdateRequirementLineAsync(Guid id, Guid lineId, OperationalRequirementLineMutationDto x, Guid k, CancellationToken ct = default) => Execute(() => api.UpdateRequirementLineAsync(id, lineId, x, k, ct));
        /// <summary>
        /// Removal takes its own DTO type, while item and criterion removals below take a
        /// VersionMutationDto.
        /// </summary>
        public Task<ProcurementResourceDto> RemoveRequirementLineAsync(Guid id, Guid lineId, OperationalRequirementLineRemoveDto x, Guid k, CancellationToken ct = default) => Execute(() => api.RemoveRequirementLineAsync(id, lineId, x, k, ct));
        public Task<ProcurementResourceDto> CreateCaseAsync(OperationalCaseCreateDto x, Guid k, CancellationToken ct = default) => Execute(() => api.CreateCaseAsync(x, k, ct));
        public Task<ProcurementResourceDto> UpdateCaseAsync(Guid id, OperationalCaseUpdateDto x, Guid k, CancellationToken ct = default) => Execute(() => api.UpdateCaseAsync(id, x, k, ct));
        /// <summary>
        /// A read that passes the filter text q through and returns one page of candidate
        /// requirements for case id.
        /// </summary>
        public Task<ProcurementPageDto<ProcurementResourceDto>> EligibleRequirementsAsync(Guid id, string q, CancellationToken ct = default) => Execute(() => api.EligibleRequirementsAsync(id, q, ct));
        public Task<ProcurementResourceDto> AttachRequirementAsync(Guid id, CaseRequirementMutationDto x, Guid k, CancellationToken ct = default) => Execute(() => api.AttachRequirementAsync(id, x, k, ct));
        public Task<ProcurementResourceDto> DetachRequirementAsync(Guid id, CaseRequirementMutationDto x, Guid k, CancellationToken ct = default) => Execute(() => api.DetachRequirementAsync(id, x, k, ct));
        public Task<ProcurementResourceDto> CreateSpecificationAsync(SpecificationCreateDto x, Guid k, CancellationToken ct = default) => Execute(() => api.CreateSpecificationAsync(x, k, ct));
        public Task<ProcurementResourceDto> UpdateSpecificationAsync(Guid id, SpecificationUpdateDto x, Guid k, CancellationToken ct = default) => Execute(() => api.UpdateSpecificationAsync(id, x, k, ct));
        public Task<ProcurementResourceDto> AddSpecificationItemAsync(Guid id, SpecificationItemMutationDto x, Guid k, CancellationToken ct = default) => Execute(() => api.AddSpecificationItemAsync(id, x, k, ct));
        public Task<ProcurementResourceDto> UpdateSpecificationItemAsync(Guid id, Guid itemId, SpecificationItemMutationDto x, Guid k, CancellationToken ct = default) => Execute(() => api.UpdateSpecificationItemAsync(id, itemId, x, k, ct));
        public Task<ProcurementResourceDto> RemoveSpecificationItemAsync(Guid id, Guid itemId, VersionMutationDto x, Guid k, CancellationToken ct = default) => Execute(() => api.RemoveSpecificationItemAsync(id, itemId, x, k, ct));
        public Task<ProcurementResourceDto> AddSpecificationCriterionAsync(Guid id, SpecificationCriterionMutationDto x, Guid k, CancellationToken ct = default) => Execute(() => api.AddSpecificationCriterionAsync(id, x, k, ct));
        public Task<ProcurementResourceDto> UpdateSpecificationCriterionAsync(Guid id, Guid criterionId, SpecificationCriterionMutationDto x, Guid k, CancellationToken ct = default) => Execute(() => api.UpdateSpecificationCriterionAsync(id, criterionId, x, k, ct));
        public Task<ProcurementResourceDto> RemoveSpecificationCriterionAsync(Guid id, Guid criterionId, VersionMutationDto x, Guid k, CancellationToken ct = default) => Execute(() => api.RemoveSpecificationCriterionAsync(id, criterionId, x, k, ct));
        public Task<ProcurementResourceDto> PublishSpecificationAsync(Guid id, VersionMutationDto x, Guid k, CancellationToken ct = default) => Execute(() => api.PublishSpecificationAsync(id, x, k, ct));
        /// <summary>
        /// Sends no body, only the specification id and the key.
        /// </summary>
        public Task<ProcurementResourceDto> CreateSpecificationVersionAsync(Guid id, Guid k, CancellationToken ct = default) => Execute(() => api.CreateSpecificationVersionAsync(id, k, ct));
        public Task<ProcurementResourceDto> CreateOrderAsync(OperationalOrderCreateDto x, Guid k, CancellationToken ct = default) => Execute(() => api.CreateOrderAsync(x, k, ct));
        public Task<ProcurementCatalogItemDto> CreateSupplierAsync(OperationalSupplierCreateDto x, Guid k, CancellationToken ct = default) => Execute(() => api.CreateSupplierAsync(x, k, ct));
        public Task<ProcurementPathHandoffResultDto> PrepareFormalSolicitationAsync(Guid id, Guid k, CancellationToken ct = default) => Execute(() => api.PrepareFormalSolicitationAsync(id, k, ct));
        /// <summary>
        /// Returns a raw JsonElement rather than a typed DTO, so callers read its properties
        /// themselves.
        /// </summary>
        public Task<System.Text.Json.JsonElement> SolicitationWorkspaceAsync(Guid id, CancellationToken ct = default) => Execute(() => api.GetSolicitationWorkspaceAsync(id, ct));
        /// <summary>
        /// The API call here returns no value, so the lambda returns true only to give Execute a
        /// result type. That value is discarded, and awaiting it still passes any exception through
        /// the returned Task.
        /// </summary>
        public async Task UpdateSolicitationDraftAsync(Guid id, SolicitationDraftUpdateDto x, Guid k, CancellationToken ct = default){ await Execute(async () => { await api.UpdateSolicitationDraftAsync(id, x, k, ct); return true;});}
        public async Task AddSolicitationParticipantAsync(Guid id, SolicitationParticipantCreateDto x, Guid k, CancellationToken ct = default){ await Execute(async () => { await api.AddSolicitationParticipantAsync(id, x, k, ct); return true;});}
        /// <summary>
        /// The int version is wrapped in a SolicitationIssueDto before it is sent.
        /// </summary>
        public async Task IssueSolicitationAsync(Guid id, int version, Guid k, CancellationToken ct = default){ await Execute(async () => { await api.IssueSolicitationAsync(id, new SolicitationIssueDto(version), k, ct); return true;});}
        public async Task MarkSolicitationDistributedAsync(Guid id, SolicitationDistributionDto x, Guid k, CancellationToken ct = default){ await Execute(async () => { await api.MarkSolicitationDistributedAsync(id, x, k, ct); return true;});}
        public async Task RecordSolicitationPublicationAsync(Guid id, SolicitationPublicationEvidenceDto x, Guid k, CancellationToken ct = default){ await Execute(async () => { await api.RecordSolicitationPublicationAsync(id, x, k, ct); return true;});}
        /// <summary>
        /// Like the workspace read, the new version comes back as an untyped JsonElement.
        /// </summary>
        public Task<System.Text.Json.JsonElement> CreateSolicitationVersionAsync(Guid id, SolicitationAmendmentDto x, Guid k, CancellationToken ct = default) => Execute(() => api.CreateSolicitationVersionAsync(id, x, k, ct));
        public async Task CancelProcedureAsync(Guid id, ProcedureCancelDto x, Guid k, CancellationToken ct = default){ await Execute(async () => { await api.CancelProcedureAsync(id, x, k, ct); return true;});}
        /// <summary>
        /// The receipt result is also an untyped JsonElement.
        /// </summary>
        public Task<System.Text.Json.JsonElement> ReceiveSolicitationBidAsync(Guid id, SolicitationBidReceiptDto x, Guid k, CancellationToken ct = default) => Execute(() => api.ReceiveSolicitationBidAsync(id, x, k, ct));
        /// <summary>
        /// A read that reports whether an order can be rendered from a template, without producing
        /// a document.
        /// </summary>
        public Task<ProcurementOrderTemplateReadinessDto> OrderTemplateReadinessAsync(Guid id, CancellationToken ct = default) => Execute(() => api.GetOrderTemplateReadinessAsync(id, ct));
        /// <summary>
        /// Fetches a preview as a download DTO with no key, unlike GenerateOrderDocumentAsync,
        /// which forwards its key to the API.
        /// </summary>
        public Task<ProcurementDocumentDownloadDto> OrderDocumentPreviewAsync(Guid id, CancellationToken ct = default) => Execute(() => api.GetOrderDocumentPreviewAsync(id, ct));
        public Task<ProcurementOrderDocumentGenerationDto> GenerateOrderDocumentAsync(Guid id, Guid key, CancellationToken ct = default) => Execute(() => api.GenerateOrderDocumentAsync(id, key, ct));
    }
}
