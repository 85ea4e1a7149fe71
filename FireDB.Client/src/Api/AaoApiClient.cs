/*
 * Turns REST routes into typed async calls over an injected HttpClient. Each public method builds
 * a relative route string, passes it to the URI resolver, and then takes one of a few paths.
 * GetAsync handles reads, SendAsync sends a JSON body and reads a typed reply, and ExecuteAsync
 * sends a bodiless request whose reply is ignored. RenderPdfAsync and ResolveAsync talk to the
 * client directly. The status check lives in ReadAsync, ExecuteAsync and RenderPdfAsync, so every
 * path fails the same way. The instance keeps no state beyond the two readonly dependencies set at
 * construction.
 */
using System.Net.Http.Json;
using FireDB.Client.Json;

namespace FireDB.Client.Api;

// Typed client for the AAO endpoints; non-success responses surface as ApiException.
public sealed class AaoApiClient
{
    /// <summary>
    /// The class never disposes this client, so its lifetime and configuration (base address,
    /// headers, timeouts) stay with whoever passed it in.
    /// </summary>
    private readonly HttpClient httpClient;
    /// <summary>
    /// Every request URI goes through this resolver, so where a route such as "api/v1/aao" lands is
    /// decided in one place rather than in each method.
    /// </summary>
    private readonly Http.IApiRequestUriResolver uriResolver;

    /// <summary>
    /// Builds the resolver from the same client. That argument is evaluated before the chained
    /// constructor's null checks run.
    /// </summary>
    public AaoApiClient(HttpClient httpClient)
        : this(httpClient, new Http.HttpClientBaseAddressUriResolver(httpClient)) { }

    public AaoApiClient(HttpClient httpClient, Http.IApiRequestUriResolver uriResolver)
    {
        // Both dependencies are required, and checking them here lets every request method use the
        // fields without further null checks.
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.uriResolver = uriResolver ?? throw new ArgumentNullException(nameof(uriResolver));
    }

    /// <summary>
    /// A plain GET whose JSON array is deserialized into a read-only list; a non-null empty array
    /// comes back as an empty list.
    /// </summary>
    public Task<IReadOnlyList<Shared.DTOs.Aao.AaoSummaryDto>> GetAaosAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<Shared.DTOs.Aao.AaoSummaryDto>>("api/v1/aao", ct);

    /// <summary>
    /// The body is typed as object, so any serializable shape is accepted and sent through
    /// JsonDefaults unchanged.
    /// </summary>
    public Task<Shared.DTOs.Aao.AaoCreateResultDto> CreateAaoAsync(object value, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoCreateResultDto>(HttpMethod.Post, "api/v1/aao", value, ct);

    /// <summary>
    /// SendAsync always attaches JSON content, so this action route gets an empty anonymous object
    /// as its body rather than no body at all.
    /// </summary>
    public Task<Shared.DTOs.Aao.AaoSummaryDto> DeactivateAaoAsync(Guid aaoId, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoSummaryDto>(HttpMethod.Post, $"api/v1/aao/{aaoId}/deactivate", new { }, ct);
    /// <summary>
    /// Uses ExecuteAsync, so a successful response body is never read, and the returned Task only
    /// signals completion or throws.
    /// </summary>
    public Task DiscardDraftAsync(Guid aaoId, Guid versionId, CancellationToken ct = default)
        => ExecuteAsync(HttpMethod.Delete, $"api/v1/aao/{aaoId}/versions/{versionId}", ct);
    public Task<Shared.DTOs.Aao.AaoCatalogsDto> GetCatalogsAsync(CancellationToken ct = default)
        => GetAsync<Shared.DTOs.Aao.AaoCatalogsDto>("api/v1/aao/catalogs", ct);

    /// <summary>
    /// Posts through PostAsync instead of SendAsync, but the outcome is the same: a JsonDefaults
    /// body, then ReadAsync for the status check and deserialization.
    /// </summary>
    public async Task<Shared.DTOs.Aao.AaoResolutionDto> ResolveAsync(
        Shared.DTOs.Aao.AaoResolveRequestDto request, CancellationToken ct = default)
    {
        // The response is disposed only after ReadAsync has read its whole body into a string.
        using var response = await httpClient
            .PostAsync(uriResolver.Resolve("api/v1/aao/resolve"), JsonDefaults.CreateJsonContent(request), ct)
            .ConfigureAwait(false);
        return await ReadAsync<Shared.DTOs.Aao.AaoResolutionDto>(response, ct).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<Shared.DTOs.Aao.AaoVersionDto>> GetVersionsAsync(
        Guid aaoId, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<Shared.DTOs.Aao.AaoVersionDto>>($"api/v1/aao/{aaoId}/versions", ct);

    public Task<IReadOnlyList<Shared.DTOs.Aao.AaoMatrixRowDto>> GetMatrixAsync(
        Guid aaoId, Guid versionId, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<Shared.DTOs.Aao.AaoMatrixRowDto>>(
            $"api/v1/aao/{aaoId}/versions/{versionId}/matrix", ct);

    /// <summary>
    /// The resource text is inserted as is, so "abc" gives "api/v1/aao/abc". A value containing '/'
    /// adds further path segments.
    /// </summary>
    public Task<IReadOnlyList<Shared.DTOs.Aao.AaoEntityDto>> GetEntitiesAsync(
        string resource, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<Shared.DTOs.Aao.AaoEntityDto>>("api/v1/aao/" + resource, ct);

    public Task<Shared.DTOs.Aao.AaoEntityDto> GetEntityAsync(string resource, Guid id, CancellationToken ct = default)
        => GetAsync<Shared.DTOs.Aao.AaoEntityDto>($"api/v1/aao/{resource}/{id}", ct);

    public Task<Shared.DTOs.Aao.AaoEntityDto> CreateEntityAsync(string resource, object value, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoEntityDto>(HttpMethod.Post, "api/v1/aao/" + resource, value, ct);

    public Task<Shared.DTOs.Aao.AaoEntityDto> UpdateEntityAsync(string resource, Guid id, object value, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoEntityDto>(HttpMethod.Put, $"api/v1/aao/{resource}/{id}", value, ct);

    public Task<Shared.DTOs.Aao.AaoEntityDto> DeactivateEntityAsync(string resource, Guid id, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoEntityDto>(HttpMethod.Post, $"api/v1/aao/{resource}/{id}/deactivate", new { }, ct);

    public Task<Shared.DTOs.Aao.AaoVersionDto> CloneVersionAsync(
        Guid aaoId, Shared.DTOs.Aao.AaoDraftVersionCreateDto value, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoVersionDto>(HttpMethod.Post, $"api/v1/aao/{aaoId}/versions", value, ct);

    public Task<Shared.DTOs.Aao.AaoVersionDto> UpdateDraftMetadataAsync(
        Guid aaoId, Guid versionId, object value, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoVersionDto>(HttpMethod.Put, $"api/v1/aao/{aaoId}/versions/{versionId}/metadata", value, ct);

    public Task<Shared.DTOs.Aao.AaoValidationDto> ValidateVersionAsync(
        Guid aaoId, Guid versionId, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoValidationDto>(
            HttpMethod.Post, $"api/v1/aao/{aaoId}/versions/{versionId}/validate", new { }, ct);

    public Task<Shared.DTOs.Aao.AaoPublishResultDto> PublishVersionAsync(
        Guid aaoId, Guid versionId, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoPublishResultDto>(
            HttpMethod.Post, $"api/v1/aao/{aaoId}/versions/{versionId}/publish", new { }, ct);

    /// <summary>
    /// The order of the arguments matters: from fills the segment before "diff" and to fills the
    /// one after it.
    /// </summary>
    public Task<Shared.DTOs.Aao.AaoDiffDto> GetDiffAsync(Guid aaoId, Guid from, Guid to, CancellationToken ct = default)
        => GetAsync<Shared.DTOs.Aao.AaoDiffDto>($"api/v1/aao/{aaoId}/versions/{from}/diff/{to}", ct);

    public Task<Shared.DTOs.Aao.AaoOperationalPreviewDto> PreviewOperationalPlanAsync(
        Shared.DTOs.Aao.AaoOperationalPlanDto value, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoOperationalPreviewDto>(HttpMethod.Post, "api/v1/aao/operational-plans/preview", value, ct);

    public Task<Shared.DTOs.Aao.AaoOperationalCommitDto> CommitOperationalPlanAsync(
        Shared.DTOs.Aao.AaoOperationalPlanDto value, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoOperationalCommitDto>(HttpMethod.Post, "api/v1/aao/operational-plans/commit", value, ct);

    public Task<IReadOnlyList<Shared.DTOs.Aao.AaoEffectiveMatrixItemDto>> ResolveMatrixAsync(
        Shared.DTOs.Aao.AaoEffectiveMatrixRequestDto value, CancellationToken ct = default)
        => SendAsync<IReadOnlyList<Shared.DTOs.Aao.AaoEffectiveMatrixItemDto>>(
            HttpMethod.Post, "api/v1/aao/matrix/resolve", value, ct);

    /// <summary>
    /// Unlike the routes above, this one lacks the "api/v1/aao" prefix. It still goes through the
    /// same resolver.
    /// </summary>
    public Task<IReadOnlyList<Shared.DTOs.Aao.QuavivelCatalogItemDto>> GetQuavivelQualificationsAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<Shared.DTOs.Aao.QuavivelCatalogItemDto>>("mitglied-quavivel/catalog/qualifications", ct);

    public Task<IReadOnlyList<Shared.DTOs.Aao.QuavivelCatalogItemDto>> GetQuavivelFunctionsAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<Shared.DTOs.Aao.QuavivelCatalogItemDto>>("mitglied-quavivel/catalog/functions", ct);

    /// <summary>
    /// The trailing slash in "ortswehr/" is passed to the resolver exactly as written.
    /// </summary>
    public Task<IReadOnlyList<Shared.DTOs.Aao.AaoOrganizationLookupDto>> GetOrganizationsAsync(
        CancellationToken ct = default)
        => GetAsync<IReadOnlyList<Shared.DTOs.Aao.AaoOrganizationLookupDto>>("ortswehr/", ct);

    public Task<IReadOnlyList<Shared.DTOs.Aao.AaoBuildingPlanLookupDto>> GetBuildingPlansAsync(
        CancellationToken ct = default)
        => GetAsync<IReadOnlyList<Shared.DTOs.Aao.AaoBuildingPlanLookupDto>>("api/v1/platform/building-plans", ct);

    public Task<Shared.DTOs.Aao.AaoEntityDto> CreateRequirementAsync(
        Guid profileId, object value, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoEntityDto>(
            HttpMethod.Post, $"api/v1/aao/qualifikationsprofile/{profileId}/requirements", value, ct);

    public Task<Shared.DTOs.Aao.AaoEntityDto> UpdateRequirementAsync(
        Guid profileId, Guid requirementId, object value, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoEntityDto>(
            HttpMethod.Put, $"api/v1/aao/qualifikationsprofile/{profileId}/requirements/{requirementId}", value, ct);

    public Task DeleteRequirementAsync(Guid profileId, Guid requirementId, CancellationToken ct = default)
        => ExecuteAsync(
            HttpMethod.Delete, $"api/v1/aao/qualifikationsprofile/{profileId}/requirements/{requirementId}", ct);

    /// <summary>
    /// The id travels in the query string. A Guid's default text is hex digits and hyphens, so it
    /// needs no escaping.
    /// </summary>
    public Task<IReadOnlyList<Shared.DTOs.Aao.AaoEntityDto>> GetOverridesAsync(Guid aaoId, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<Shared.DTOs.Aao.AaoEntityDto>>($"api/v1/aao/overrides?aao_id={aaoId}", ct);

    public Task<Shared.DTOs.Aao.AaoEntityDto> GetOverrideAsync(Guid id, CancellationToken ct = default)
        => GetAsync<Shared.DTOs.Aao.AaoEntityDto>($"api/v1/aao/overrides/{id}", ct);

    public Task<Shared.DTOs.Aao.AaoOperationalPreviewDto> PreviewOverrideAsync(
        Guid id, Shared.DTOs.Aao.AaoResolveRequestDto value, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoOperationalPreviewDto>(
            HttpMethod.Post, $"api/v1/aao/overrides/{id}/preview", value, ct);

    /// <summary>
    /// Sends the date under the anonymous property valid_from. That name becomes the key in the
    /// JSON body.
    /// </summary>
    public Task<Shared.DTOs.Aao.AaoEntityDto> CloneOverrideAsync(
        Guid id, DateTimeOffset validFrom, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoEntityDto>(
            HttpMethod.Post, $"api/v1/aao/overrides/{id}/revisions", new { valid_from = validFrom }, ct);

    /// <summary>
    /// The anonymous object gives the body a single reason property holding the caller's text.
    /// </summary>
    public Task<Shared.DTOs.Aao.AaoEntityDto> CancelOverrideAsync(
        Guid id, string reason, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoEntityDto>(
            HttpMethod.Post, $"api/v1/aao/overrides/{id}/cancel", new { reason }, ct);

    public Task<Shared.DTOs.Aao.AaoEntityDto> CreateRuleAsync(Guid aaoId, Guid versionId, object value, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoEntityDto>(HttpMethod.Post, $"api/v1/aao/{aaoId}/versions/{versionId}/rules", value, ct);

    public Task<Shared.DTOs.Aao.AaoEntityDto> UpdateRuleAsync(Guid aaoId, Guid versionId, Guid ruleId, object value, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoEntityDto>(HttpMethod.Put, $"api/v1/aao/{aaoId}/versions/{versionId}/rules/{ruleId}", value, ct);

    public Task DeleteRuleAsync(Guid aaoId, Guid versionId, Guid ruleId, CancellationToken ct = default)
        => ExecuteAsync(HttpMethod.Delete, $"api/v1/aao/{aaoId}/versions/{versionId}/rules/{ruleId}", ct);

    public Task<Shared.DTOs.Aao.AaoEntityDto> CreatePositionAsync(Guid aaoId, Guid versionId, Guid ruleId, object value, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoEntityDto>(HttpMethod.Post, $"api/v1/aao/{aaoId}/versions/{versionId}/rules/{ruleId}/positions", value, ct);

    public Task<Shared.DTOs.Aao.AaoEntityDto> UpdatePositionAsync(Guid aaoId, Guid versionId, Guid ruleId, Guid positionId, object value, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoEntityDto>(HttpMethod.Put, $"api/v1/aao/{aaoId}/versions/{versionId}/rules/{ruleId}/positions/{positionId}", value, ct);

    public Task DeletePositionAsync(Guid aaoId, Guid versionId, Guid ruleId, Guid positionId, CancellationToken ct = default)
        => ExecuteAsync(HttpMethod.Delete, $"api/v1/aao/{aaoId}/versions/{versionId}/rules/{ruleId}/positions/{positionId}", ct);

    /// <summary>
    /// The list is serialized under ordered_ids in the order given, so the caller's list order is
    /// the order that is sent.
    /// </summary>
    public Task<IReadOnlyList<Shared.DTOs.Aao.AaoEntityDto>> ReorderPositionsAsync(Guid aaoId, Guid versionId, Guid ruleId, IReadOnlyList<Guid> orderedIds, CancellationToken ct = default)
        => SendAsync<IReadOnlyList<Shared.DTOs.Aao.AaoEntityDto>>(HttpMethod.Post, $"api/v1/aao/{aaoId}/versions/{versionId}/rules/{ruleId}/positions/reorder", new { ordered_ids = orderedIds }, ct);

    public Task<IReadOnlyList<Shared.DTOs.Aao.AaoEntityDto>> GetValidTargetsAsync(Guid aaoId, Guid versionId, Guid ruleId, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<Shared.DTOs.Aao.AaoEntityDto>>($"api/v1/aao/{aaoId}/versions/{versionId}/rules/{ruleId}/valid-targets", ct);

    public Task<Shared.DTOs.Aao.AaoRenderModelDto> RenderAsync(
        Shared.DTOs.Aao.AaoRenderRequestDto value, CancellationToken ct = default)
        => SendAsync<Shared.DTOs.Aao.AaoRenderModelDto>(
            HttpMethod.Post, "api/v1/aao/render", value, ct);

    /// <summary>
    /// Returns the raw response bytes instead of JSON, so the whole document is buffered in memory
    /// before it is returned.
    /// </summary>
    public async Task<byte[]> RenderPdfAsync(Shared.DTOs.Aao.AaoPdfRequestDto value, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Post, uriResolver.Resolve("api/v1/aao/render/pdf"))
        { Content = JsonDefaults.CreateJsonContent(value) };
        // Both the request and the response are disposed when the method exits, after the bytes or
        // the error text have been read.
        using var response = await httpClient.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // On failure the body is read as text, not bytes, so the exception carries the
            // server's message alongside the status code.
            throw new Http.ApiException(
                response.StatusCode, await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared path for requests that have a body. The route is resolved first, the JSON content is
    /// attached, and ReadAsync does the status check and deserialization.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string route, object value, CancellationToken ct)
    {
        // The request owns its content, so disposing the request at the end of the method also
        // releases the serialized body.
        using var request = new HttpRequestMessage(method, uriResolver.Resolve(route))
        { Content = JsonDefaults.CreateJsonContent(value) };
        // ConfigureAwait(false) keeps continuations off any captured synchronization context; the
        // same pattern is used on every await in the class.
        using var response = await httpClient.SendAsync(request, ct).ConfigureAwait(false);
        return await ReadAsync<T>(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// For requests without a body or a result. On success the response body is never read.
    /// </summary>
    private async Task ExecuteAsync(HttpMethod method, string route, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, uriResolver.Resolve(route));
        using var response = await httpClient.SendAsync(request, ct).ConfigureAwait(false);
        // Only a non-success status reads the body, and then only to put its text into the
        // exception.
        if (!response.IsSuccessStatusCode)
        {
            throw new Http.ApiException(response.StatusCode, await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
    }

    /// <summary>
    /// Shared read path: resolves the route, issues a GET, and leaves status handling and
    /// deserialization to ReadAsync.
    /// </summary>
    private async Task<T> GetAsync<T>(string route, CancellationToken ct)
    {
        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), ct).ConfigureAwait(false);
        return await ReadAsync<T>(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the body before checking the status so the error text is still there for the
    /// exception. For example, a 404 with body "not found" becomes ApiException(NotFound, "not
    /// found").
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new Http.ApiException(response.StatusCode, body);
        }

        // Only a null result from Deserialize throws here. A non-null empty list or an object with
        // default fields is returned as is.
        return JsonDefaults.Deserialize<T>(body)
            ?? throw new InvalidOperationException("Leere AAO-Antwort.");
    }
}
