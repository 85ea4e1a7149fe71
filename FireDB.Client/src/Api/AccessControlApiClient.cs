/*
 * Wraps the access-control HTTP API so callers can read roles, catalogs, policies, audit entries
 * and diagnostics, and can change role assignments, permissions, policies and function areas.
 * Every call goes through the one injected HttpClient, so the relative routes resolve against that
 * client's base address. List reads turn a JSON null body into an empty list. Single-object reads
 * either return that null or throw HttpRequestException. Writes map HTTP 409 (and in one case 403)
 * to InvalidOperationException with a user-facing message before EnsureSuccessStatusCode handles
 * every other failure.
 */
using System.Net;
using System.Net.Http.Json;
using FireDB.Shared.DTOs.Platform;

namespace FireDB.Client.Api;

public sealed class AccessControlApiClient
{
    /// <summary>
    /// Kept relative with no leading slash so it is appended to the HttpClient base address; a
    /// leading slash would resolve from the host root and drop any path in the base address.
    /// </summary>
    private const string BaseRoute = "api/v1/access";
    private readonly HttpClient _http;
    public AccessControlApiClient(HttpClient httpClient) => _http = httpClient;

    /// <summary>
    /// Yields null only when the server sends a JSON null body; a non-success status makes
    /// GetFromJsonAsync throw HttpRequestException instead.
    /// </summary>
    public Task<AccessMeDto?> GetMeAsync(CancellationToken ct = default)
        => _http.GetFromJsonAsync<AccessMeDto>($"{BaseRoute}/me", ct);

    public Task<FunctionAreaMeDto?> GetFunctionAreaMeAsync(CancellationToken ct = default)
        => _http.GetFromJsonAsync<FunctionAreaMeDto>($"{BaseRoute}/function-area/me", ct);

    /// <summary>
    /// The fallback turns a JSON null body into an empty list so callers can enumerate without a
    /// null check; an HTTP error still throws rather than producing an empty list.
    /// </summary>
    public async Task<IReadOnlyList<FunctionAreaCatalogItemDto>> GetFunctionAreaCatalogAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<FunctionAreaCatalogItemDto>>($"{BaseRoute}/function-area/catalog", ct)
           ?? new List<FunctionAreaCatalogItemDto>();

    public async Task<IReadOnlyList<FunctionAreaRoleSummaryDto>> GetFunctionAreaRolesAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<FunctionAreaRoleSummaryDto>>($"{BaseRoute}/function-area/roles", ct)
           ?? new List<FunctionAreaRoleSummaryDto>();

    /// <summary>
    /// Uri.EscapeDataString keeps the id inside one path segment, for example "a/b" is sent as
    /// "a%2Fb" instead of adding a segment.
    /// </summary>
    public Task<FunctionAreaRoleDto?> GetFunctionAreaRoleAsync(string roleId, CancellationToken ct = default)
        => _http.GetFromJsonAsync<FunctionAreaRoleDto>($"{BaseRoute}/function-area/roles/{Uri.EscapeDataString(roleId)}", ct);

    public async Task<IReadOnlyList<AccessTargetDto>> GetCatalogAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<AccessTargetDto>>($"{BaseRoute}/catalog", ct) ?? new List<AccessTargetDto>();

    public async Task<IReadOnlyList<AccessRoleDto>> GetRolesAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<AccessRoleDto>>($"{BaseRoute}/roles", ct) ?? new List<AccessRoleDto>();

    /// <summary>
    /// The 409 check comes before EnsureSuccessStatusCode so a duplicate role id surfaces as
    /// InvalidOperationException with a readable message rather than a generic
    /// HttpRequestException. A success with a null body also throws.
    /// </summary>
    public async Task<AccessRoleDto> CreateRoleAsync(AccessRoleCreateDto payload, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync($"{BaseRoute}/roles", payload, ct);
        if (response.StatusCode == HttpStatusCode.Conflict)
            throw new InvalidOperationException("Diese Rollenkennung ist bereits vergeben.");
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<AccessRoleDto>(ct)
               ?? throw new HttpRequestException("Leere Rollen-Antwort.");
    }

    /// <summary>
    /// Same 409 handling, here for an assignment that already exists; the response body is not
    /// read.
    /// </summary>
    public async Task AssignRoleAsync(string roleId, AccessRoleAssignmentCreateDto payload, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync($"{BaseRoute}/roles/{Uri.EscapeDataString(roleId)}/assignments", payload, ct);
        if (response.StatusCode == HttpStatusCode.Conflict)
            throw new InvalidOperationException("Diese Rollenzuordnung besteht bereits.");
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The "D" format writes the Guid as 32 hex digits with hyphens and no braces.
    /// </summary>
    public async Task<IReadOnlyList<AccessRoleAssignmentDto>> GetMemberRoleAssignmentsAsync(Guid memberId, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<AccessRoleAssignmentDto>>($"{BaseRoute}/members/{memberId:D}/role-assignments", ct)
           ?? new List<AccessRoleAssignmentDto>();

    public async Task<IReadOnlyList<AccessRoleAssignmentDto>> GetRoleAssignmentsAsync(string roleId, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<AccessRoleAssignmentDto>>($"{BaseRoute}/roles/{Uri.EscapeDataString(roleId)}/assignments", ct)
           ?? new List<AccessRoleAssignmentDto>();

    /// <summary>
    /// scopeType goes into the query string escaped, so characters such as &amp; or = cannot split
    /// it into extra parameters.
    /// </summary>
    public async Task<IReadOnlyList<AccessRoleScopeOptionDto>> GetRoleAssignmentScopesAsync(string scopeType, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<AccessRoleScopeOptionDto>>($"{BaseRoute}/role-assignment-scopes?scopeType={Uri.EscapeDataString(scopeType)}", ct)
           ?? new List<AccessRoleScopeOptionDto>();

    /// <summary>
    /// The end time is always the client clock in UTC at the moment of the call. The revision is
    /// sent along, and a 409 means the assignment changed after the caller read it.
    /// </summary>
    public async Task EndRoleAssignmentAsync(Guid assignmentId, long revision, CancellationToken ct = default)
    {
        var payload = new AccessRoleAssignmentEndDto(DateTimeOffset.UtcNow, revision);
        using var response = await _http.PutAsJsonAsync($"{BaseRoute}/role-assignments/{assignmentId:D}/end", payload, ct);
        if (response.StatusCode == HttpStatusCode.Conflict)
            throw new InvalidOperationException("Die Rollenzuordnung wurde zwischenzeitlich geändert. Bitte neu laden.");
        response.EnsureSuccessStatusCode();
    }

    public async Task<IReadOnlyList<TargetPolicyDto>> GetPoliciesAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<TargetPolicyDto>>($"{BaseRoute}/policies", ct)
           ?? new List<TargetPolicyDto>();

    /// <summary>
    /// The limit is clamped before sending, so 0 becomes 1, 1000 becomes 500 and 100 is sent
    /// unchanged.
    /// </summary>
    public async Task<IReadOnlyList<AccessAuditDto>> GetAuditAsync(int limit = 100, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<AccessAuditDto>>($"{BaseRoute}/audit?limit={Math.Clamp(limit, 1, 500)}", ct)
           ?? new List<AccessAuditDto>();

    public async Task<IReadOnlyList<AccessRoleMemberDto>> GetRoleMembersAsync(string roleId, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<AccessRoleMemberDto>>($"{BaseRoute}/roles/{Uri.EscapeDataString(roleId)}/members", ct)
           ?? new List<AccessRoleMemberDto>();

    public async Task<IReadOnlyList<RoleCapabilityGrantDto>> GetRolePermissionsAsync(string roleId, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<RoleCapabilityGrantDto>>($"{BaseRoute}/roles/{Uri.EscapeDataString(roleId)}/permissions", ct)
           ?? new List<RoleCapabilityGrantDto>();

    /// <summary>
    /// Two statuses are mapped before EnsureSuccessStatusCode: 409 for a concurrent change and 403
    /// for a grant the server refuses. Any other failure throws HttpRequestException.
    /// </summary>
    public async Task UpdateRolePermissionAsync(string roleId, string targetId, RoleCapabilityGrantUpdateDto payload, CancellationToken ct = default)
    {
        using var response = await _http.PutAsJsonAsync($"{BaseRoute}/roles/{Uri.EscapeDataString(roleId)}/permissions/{Uri.EscapeDataString(targetId)}", payload, ct);
        if (response.StatusCode == HttpStatusCode.Conflict)
            throw new InvalidOperationException("Die Berechtigungsrichtlinie wurde zwischenzeitlich geändert. Bitte neu laden.");
        if (response.StatusCode == HttpStatusCode.Forbidden)
            throw new InvalidOperationException("Diese Berechtigung darf nicht vergeben werden (Standardrolle, Systemschutz oder unzulässige Eigenerweiterung).");
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Uses POST because the request object travels in the body; there is no 409 mapping, so every
    /// failure status throws HttpRequestException.
    /// </summary>
    public async Task<EffectiveAuthorizationDto> ExplainAuthorizationAsync(EffectiveAuthorizationRequestDto payload, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync($"{BaseRoute}/effective-authorization", payload, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<EffectiveAuthorizationDto>(ct)
               ?? throw new HttpRequestException("Leere Berechtigungsdiagnose.");
    }

    /// <summary>
    /// Unlike GetMeAsync, a null body throws here, so a completed call always returns an object.
    /// </summary>
    public async Task<MemberAuthorizationOverviewDto> GetMemberAuthorizationOverviewAsync(Guid memberId, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<MemberAuthorizationOverviewDto>($"{BaseRoute}/members/{memberId:D}/effective-authorizations", ct)
           ?? throw new HttpRequestException("Leere Berechtigungsübersicht.");

    /// <summary>
    /// Each of the four inputs is escaped on its own. An empty scopeReference is still sent as a
    /// parameter with an empty value.
    /// </summary>
    public async Task<AccessPolicySimulationDto> SimulatePermissionAsync(string roleId, string targetId, string scopeType, string scopeReference, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<AccessPolicySimulationDto>($"{BaseRoute}/roles/{Uri.EscapeDataString(roleId)}/permission-simulation?targetId={Uri.EscapeDataString(targetId)}&scopeType={Uri.EscapeDataString(scopeType)}&scopeReference={Uri.EscapeDataString(scopeReference)}", ct)
           ?? throw new HttpRequestException("Leere Berechtigungsvorschau.");

    public async Task<OrganizationReadinessDto> GetOrganizationReadinessAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<OrganizationReadinessDto>($"{BaseRoute}/organization/readiness", ct)
           ?? throw new HttpRequestException("Leere Organisationsdiagnose.");

    public async Task<QuavivelScopeStatusDto> GetQuavivelScopeStatusAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<QuavivelScopeStatusDto>($"{BaseRoute}/quavivel-scope", ct)
           ?? throw new HttpRequestException("Leerer QUAVIVEL-Scope-Status.");

    /// <summary>
    /// The anonymous object is serialized with the web defaults of PutAsJsonAsync, giving a
    /// camelCase "mode" property. There is no status mapping, so any failure throws
    /// HttpRequestException.
    /// </summary>
    public async Task SetQuavivelScopeModeAsync(string mode, CancellationToken ct = default)
    {
        var payload = new { Mode = mode };
        using var response = await _http.PutAsJsonAsync($"{BaseRoute}/quavivel-scope", payload, ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Sends the role list with the revision the caller read. A 409 means another update came
    /// first. On success the method returns the policy as the server reports it after the change.
    /// </summary>
    public async Task<TargetPolicyDto> UpdatePolicyAsync(string targetId, IReadOnlyList<string> roles, long revision, CancellationToken ct = default)
    {
        var payload = new TargetPolicyUpdateDto(roles, revision);
        using var response = await _http.PutAsJsonAsync($"{BaseRoute}/policies/{Uri.EscapeDataString(targetId)}", payload, ct);
        if (response.StatusCode == HttpStatusCode.Conflict)
            throw new InvalidOperationException("Die Richtlinie wurde zwischenzeitlich geändert. Bitte neu laden.");
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TargetPolicyDto>(ct)
               ?? throw new HttpRequestException("Leere Policy-Antwort.");
    }

    /// <summary>
    /// Same revision and 409 pattern as UpdatePolicyAsync, applied to a role's navigation ids.
    /// </summary>
    public async Task<FunctionAreaRoleDto> UpdateFunctionAreaRoleAsync(string roleId, IReadOnlyList<string> navigationIds, long revision, CancellationToken ct = default)
    {
        var payload = new FunctionAreaUpdateDto(navigationIds, revision);
        using var response = await _http.PutAsJsonAsync($"{BaseRoute}/function-area/roles/{Uri.EscapeDataString(roleId)}", payload, ct);
        if (response.StatusCode == HttpStatusCode.Conflict)
            throw new InvalidOperationException("Der Funktionsbereich wurde zwischenzeitlich geändert. Bitte neu laden.");
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<FunctionAreaRoleDto>(ct)
               ?? throw new HttpRequestException("Leere Funktionsbereich-Antwort.");
    }
}
