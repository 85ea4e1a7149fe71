using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Shared.DTOs.Platform;

namespace FireDB.Client.Api;

/// <summary>
/// Client for the organization routes: hierarchy, city responsibilities and the member search.
/// </summary>
public sealed class PlatformOrganizationApiClient(HttpClient httpClient)
{
    /// <summary>
    /// No leading slash, so the path is relative to the client's base address.
    /// </summary>
    private const string Base = "api/v1/platform/organization";
    /// <summary>
    /// Web defaults: camelCase names and case-insensitive property matching.
    /// </summary>
    private readonly JsonSerializerOptions jsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// GetFromJsonAsync throws HttpRequestException on a failure status. A JSON null body becomes
    /// InvalidOperationException.
    /// </summary>
    public async Task<OrganizationHierarchyDto> GetAsync(CancellationToken cancellationToken = default)
        => await httpClient.GetFromJsonAsync<OrganizationHierarchyDto>(Base, jsonOptions, cancellationToken)
           ?? throw new InvalidOperationException("Der Server hat keine Organisation geliefert.");

    /// <summary>
    /// query must not be null, since EscapeDataString rejects null; limit is sent unchecked. A JSON
    /// null body gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<QuavivelMemberLookupDto>> SearchMembersAsync(string query, int limit, CancellationToken cancellationToken = default)
        => await httpClient.GetFromJsonAsync<List<QuavivelMemberLookupDto>>(
               $"{Base}/members?search={Uri.EscapeDataString(query)}&limit={limit}", jsonOptions, cancellationToken) ?? [];

    /// <summary>
    /// A failure status throws HttpRequestException from EnsureSuccessStatusCode.
    /// </summary>
    public async Task SetResponsibilityAsync(string responsibilityType, Guid memberId, long? expectedRevision = null, CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.PutAsJsonAsync(
            $"{Base}/responsibilities/{Uri.EscapeDataString(responsibilityType)}",
            new OrganizationResponsibilityUpdateDto(memberId, expectedRevision), jsonOptions, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task RemoveResponsibilityAsync(string responsibilityType, CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.DeleteAsync($"{Base}/responsibilities/{Uri.EscapeDataString(responsibilityType)}", cancellationToken);
        response.EnsureSuccessStatusCode();
    }
}
