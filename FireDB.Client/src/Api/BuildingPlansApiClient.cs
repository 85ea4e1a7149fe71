/*
 * Wraps the building-plan HTTP endpoints. Each public method builds a route under the
 * building-plans base path, with ids and query values trimmed and URI-escaped, then resolves it
 * through uriResolver and sends GET, POST, PUT or DELETE on httpClient. Every response is checked
 * in the same order, either in GetListAsync and ReadSingleAsync or inline in DownloadPdfAsync and
 * DeleteAssignmentAsync. First, 401/403 become FireBuddyDeviceCredentialRejectedException; then
 * any other failure status becomes ApiException with the body; only then is JSON deserialized
 * through JsonDefaults. A null list body yields an empty list, while a null single result throws.
 * The two fields are set once in the constructor and are the only state shared by all calls.
 */
using System.Net.Http.Json;
using FireDB.Client.Http;
using FireDB.Client.Json;
using FireDB.Shared.DTOs.BuildingPlans;

namespace FireDB.Client.Api;

/// <summary>
/// Typed client for the administrative building-plan registers and mobile context endpoints.
/// </summary>
public sealed class BuildingPlansApiClient
{
    /// <summary>
    /// Shared by every request; it is supplied by the caller, and this class never disposes it.
    /// </summary>
    private readonly HttpClient httpClient;
    /// <summary>
    /// Turns the relative routes built below into request URIs; every request passes through it.
    /// </summary>
    private readonly IApiRequestUriResolver uriResolver;

    /// <summary>
    /// Pairs the client with a HttpClientBaseAddressUriResolver built over the same httpClient
    /// instance.
    /// </summary>
    public BuildingPlansApiClient(HttpClient httpClient)
        : this(httpClient, new HttpClientBaseAddressUriResolver(httpClient))
    {
    }

    /// <summary>
    /// Rejects a null client or resolver up front, so later calls never meet a null field.
    /// </summary>
    public BuildingPlansApiClient(HttpClient httpClient, IApiRequestUriResolver uriResolver)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.uriResolver = uriResolver ?? throw new ArgumentNullException(nameof(uriResolver));
    }

    public async Task<IReadOnlyList<BuildingPlanSummaryDto>> SearchAsync(
        BuildingPlanSearchRequestDto request,
        CancellationToken cancellationToken = default)
    {
        // Parameters appear in the order of the Add calls, and blank values are left out. For
        // example, Street " Hauptstr. 5 " with ActiveOnly true yields
        // "api/v1/platform/building-plans?street=Hauptstr.%205&active_only=true".
        var query = new List<string>();
        Add(query, "q", request.Query);
        Add(query, "einsatznummer", request.Einsatznummer);
        Add(query, "street", request.Street);
        Add(query, "house_number", request.HouseNumber);
        Add(query, "postal_code", request.PostalCode);
        Add(query, "city", request.City);
        Add(query, "object_name", request.ObjectName);
        Add(query, "object_number", request.ObjectNumber);
        // PlanType is sent as its ToString text, and only when it has a value.
        if (request.PlanType.HasValue) Add(query, "plan_type", request.PlanType.Value.ToString());
        // active_only is always sent, as lowercase "true" or "false", even when every other filter
        // is blank.
        query.Add("active_only=" + request.ActiveOnly.ToString().ToLowerInvariant());

        // The leading slash is trimmed so the resolver receives a relative route; every method
        // below repeats this pattern.
        var route = "/api/v1/platform/building-plans".TrimStart('/');
        if (query.Count > 0) route += "?" + string.Join("&", query);
        return await GetListAsync<BuildingPlanSummaryDto>(route, cancellationToken).ConfigureAwait(false);
    }

    public async Task<BuildingPlanDetailDto> GetAsync(string buildingPlanId, CancellationToken cancellationToken = default)
    {
        // Trimming and escaping keep a slash or space in the id inside one path segment; a null id
        // throws NullReferenceException before any request is sent.
        var route = "/api/v1/platform/building-plans".TrimStart('/') + "/" + Uri.EscapeDataString(buildingPlanId.Trim());
        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        return await ReadSingleAsync<BuildingPlanDetailDto>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<BuildingPlanVersionDto>> GetVersionsAsync(string buildingPlanId, CancellationToken cancellationToken = default)
    {
        var route = "/api/v1/platform/building-plans".TrimStart('/') + "/" + Uri.EscapeDataString(buildingPlanId.Trim()) + "/versions";
        return await GetListAsync<BuildingPlanVersionDto>(route, cancellationToken).ConfigureAwait(false);
    }

    public async Task<BuildingPlanAlarmContextDto> GetAlarmContextAsync(string? einsatznummer = null, CancellationToken cancellationToken = default)
    {
        var route = "/api/v1/platform/building-plans".TrimStart('/') + "/context/alarm";
        // A null or blank einsatznummer leaves out the query string entirely.
        if (!string.IsNullOrWhiteSpace(einsatznummer)) route += "?einsatznummer=" + Uri.EscapeDataString(einsatznummer.Trim());
        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        return await ReadSingleAsync<BuildingPlanAlarmContextDto>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Stream> DownloadPdfAsync(string buildingPlanId, CancellationToken cancellationToken = default)
    {
        var route = "/api/v1/platform/building-plans".TrimStart('/') + "/" + Uri.EscapeDataString(buildingPlanId.Trim()) + "/pdf";
        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        // The body is not read at this point, so a 401/403 exception carries an empty body.
        ThrowIfCredentialRejected(response.StatusCode, string.Empty);
        if (!response.IsSuccessStatusCode) throw new ApiException(response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        // The content is copied into memory because the response is disposed when the method
        // returns; the caller gets a stream rewound to position 0 and must dispose it.
        var memory = new MemoryStream();
        await response.Content.CopyToAsync(memory, cancellationToken).ConfigureAwait(false);
        memory.Position = 0;
        return memory;
    }

    public Task<BuildingPlanDetailDto> CreateAsync(BuildingPlanCreateDto value, CancellationToken cancellationToken = default)
        => PostJsonAsync<BuildingPlanCreateDto, BuildingPlanDetailDto>("/api/v1/platform/building-plans".TrimStart('/'), value, cancellationToken);

    public async Task<BuildingPlanDetailDto> UpdateAsync(string buildingPlanId, BuildingPlanUpdateDto value, CancellationToken cancellationToken = default)
    {
        var route = "/api/v1/platform/building-plans".TrimStart('/') + "/" + Uri.EscapeDataString(buildingPlanId.Trim());
        // Sends the serialized update with PUT to the plan's own route and reads the result
        // through ReadSingleAsync.
        using var content = JsonDefaults.CreateJsonContent(value);
        using var response = await httpClient.PutAsync(uriResolver.Resolve(route), content, cancellationToken).ConfigureAwait(false);
        return await ReadSingleAsync<BuildingPlanDetailDto>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uploads and activates a new internal plan version through the explicit administrative import endpoint.
    /// The method intentionally carries no automatic duplicate or quality decision.
    /// </summary>
    public async Task<BuildingPlanVersionDto> UploadVersionAsync(
        string buildingPlanId,
        Stream pdfStream,
        string fileName,
        string? changeNote = null,
        CancellationToken cancellationToken = default)
    {
        // The PDF goes in a form part named "file" with content type application/pdf; the stream
        // is read when the request is sent, so it must stay readable until the call completes.
        using var content = new MultipartFormDataContent();
        var fileContent = new StreamContent(pdfStream);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/pdf");
        // A blank fileName falls back to "gebaeudeplan.pdf".
        content.Add(fileContent, "file", string.IsNullOrWhiteSpace(fileName) ? "gebaeudeplan.pdf" : fileName);
        // change_note is added only when it has text.
        if (!string.IsNullOrWhiteSpace(changeNote)) content.Add(new StringContent(changeNote), "change_note");
        var route = "/api/v1/platform/building-plans".TrimStart('/') + "/" + Uri.EscapeDataString(buildingPlanId.Trim()) + "/versions";
        using var response = await httpClient.PostAsync(uriResolver.Resolve(route), content, cancellationToken).ConfigureAwait(false);
        return await ReadSingleAsync<BuildingPlanVersionDto>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Both ids are trimmed and escaped into the path; the body is an empty anonymous object
    /// serialized by JsonDefaults.
    /// </summary>
    public Task<BuildingPlanVersionDto> ActivateVersionAsync(string buildingPlanId, string versionId, CancellationToken cancellationToken = default)
        => PostJsonAsync<object, BuildingPlanVersionDto>($"{"/api/v1/platform/building-plans".TrimStart('/')}/{Uri.EscapeDataString(buildingPlanId.Trim())}/versions/{Uri.EscapeDataString(versionId.Trim())}/activate", new { }, cancellationToken);

    public Task<BuildingPlanAssignmentDto> AddAssignmentAsync(string buildingPlanId, BuildingPlanAssignmentCreateDto value, CancellationToken cancellationToken = default)
        => PostJsonAsync<BuildingPlanAssignmentCreateDto, BuildingPlanAssignmentDto>("/api/v1/platform/building-plans".TrimStart('/') + "/" + Uri.EscapeDataString(buildingPlanId.Trim()) + "/assignments", value, cancellationToken);

    public async Task DeleteAssignmentAsync(string buildingPlanId, string assignmentId, CancellationToken cancellationToken = default)
    {
        var route = $"{"/api/v1/platform/building-plans".TrimStart('/')}/{Uri.EscapeDataString(buildingPlanId.Trim())}/assignments/{Uri.EscapeDataString(assignmentId.Trim())}";
        using var response = await httpClient.DeleteAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        // The body is read before the status checks so both exceptions can include it; on success
        // nothing is returned.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfCredentialRejected(response.StatusCode, body);
        if (!response.IsSuccessStatusCode) throw new ApiException(response.StatusCode, body);
    }

    public Task<BuildingPlanDetailDto> ActivateAsync(string buildingPlanId, CancellationToken cancellationToken = default)
        => PostJsonAsync<object, BuildingPlanDetailDto>("/api/v1/platform/building-plans".TrimStart('/') + "/" + Uri.EscapeDataString(buildingPlanId.Trim()) + "/activate", new { }, cancellationToken);

    public Task<BuildingPlanDetailDto> ArchiveAsync(string buildingPlanId, CancellationToken cancellationToken = default)
        => PostJsonAsync<object, BuildingPlanDetailDto>("/api/v1/platform/building-plans".TrimStart('/') + "/" + Uri.EscapeDataString(buildingPlanId.Trim()) + "/archive", new { }, cancellationToken);

    /// <summary>
    /// Used by SearchAsync and GetVersionsAsync. It checks 401/403 first, so those raise the
    /// credential exception rather than ApiException. A JSON null body becomes an empty list.
    /// </summary>
    private async Task<IReadOnlyList<T>> GetListAsync<T>(string route, CancellationToken cancellationToken)
    {
        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfCredentialRejected(response.StatusCode, json);
        if (!response.IsSuccessStatusCode) throw new ApiException(response.StatusCode, json);
        return JsonDefaults.Deserialize<List<T>>(json) ?? [];
    }

    /// <summary>
    /// Serializes value with JsonDefaults, POSTs it and hands the response to ReadSingleAsync; the
    /// create, activate, archive and add-assignment calls all go through here.
    /// </summary>
    private async Task<TResponse> PostJsonAsync<TRequest, TResponse>(string route, TRequest value, CancellationToken cancellationToken)
    {
        using var content = JsonDefaults.CreateJsonContent(value);
        using var response = await httpClient.PostAsync(uriResolver.Resolve(route), content, cancellationToken).ConfigureAwait(false);
        return await ReadSingleAsync<TResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same status order as GetListAsync but treats a null deserialization as an error,
    /// throwing ApiException even when the status was successful.
    /// </summary>
    private static async Task<T> ReadSingleAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfCredentialRejected(response.StatusCode, json);
        if (!response.IsSuccessStatusCode) throw new ApiException(response.StatusCode, json);
        return JsonDefaults.Deserialize<T>(json) ?? throw new ApiException(response.StatusCode, json, "The building plan response was empty.");
    }

    private static void Add(List<string> query, string name, string? value)
    {
        // Whitespace-only values count as absent; other values are trimmed before escaping.
        if (!string.IsNullOrWhiteSpace(value)) query.Add(name + "=" + Uri.EscapeDataString(value.Trim()));
    }

    private static void ThrowIfCredentialRejected(System.Net.HttpStatusCode statusCode, string body)
    {
        // Only 401 and 403 map to FireBuddyDeviceCredentialRejectedException; every other failure
        // is left to the caller's ApiException check.
        if (statusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new FireBuddyDeviceCredentialRejectedException(statusCode, body);
    }
}
