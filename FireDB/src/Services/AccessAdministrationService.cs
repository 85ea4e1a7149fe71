using FireDB.Client.Api;
using FireDB.Shared.DTOs.Platform;

namespace FireDB.Services;

/// <summary>
/// What the access administration screens (roles, policies, function areas, role assignments,
/// member diagnosis) need from the server: the access-control client, plus the organization's
/// member search. Conflicts and refusals reach the caller as the clients' German messages.
/// </summary>
public sealed class AccessAdministrationService
{
    /// <summary>How many members one search shows, as in the organization member search.</summary>
    private const int MemberSearchLimit = 20;

    private readonly AccessControlApiClient _access;
    private readonly PlatformOrganizationApiClient _organization;

    public AccessAdministrationService(AccessControlApiClient access, PlatformOrganizationApiClient organization)
    {
        _access = access;
        _organization = organization;
    }

    public Task<IReadOnlyList<AccessTargetDto>> GetCatalogAsync() => _access.GetCatalogAsync();
    public Task<IReadOnlyList<AccessRoleDto>> GetRolesAsync() => _access.GetRolesAsync();
    public Task<IReadOnlyList<TargetPolicyDto>> GetPoliciesAsync() => _access.GetPoliciesAsync();
    public Task<IReadOnlyList<AccessAuditDto>> GetAuditAsync() => _access.GetAuditAsync();
    public Task<IReadOnlyList<FunctionAreaCatalogItemDto>> GetFunctionAreaCatalogAsync() => _access.GetFunctionAreaCatalogAsync();
    public Task<IReadOnlyList<FunctionAreaRoleSummaryDto>> GetFunctionAreaRolesAsync() => _access.GetFunctionAreaRolesAsync();
    public Task<FunctionAreaRoleDto?> GetFunctionAreaRoleAsync(string roleId) => _access.GetFunctionAreaRoleAsync(roleId);
    public Task<OrganizationReadinessDto> GetOrganizationReadinessAsync() => _access.GetOrganizationReadinessAsync();
    public Task<QuavivelScopeStatusDto> GetQuavivelScopeStatusAsync() => _access.GetQuavivelScopeStatusAsync();
    public Task SetQuavivelScopeModeAsync(string mode) => _access.SetQuavivelScopeModeAsync(mode);
    public Task<AccessRoleDto> CreateRoleAsync(AccessRoleCreateDto payload) => _access.CreateRoleAsync(payload);
    public Task<IReadOnlyList<AccessRoleMemberDto>> GetRoleMembersAsync(string roleId) => _access.GetRoleMembersAsync(roleId);
    public Task<IReadOnlyList<AccessRoleAssignmentDto>> GetRoleAssignmentsAsync(string roleId) => _access.GetRoleAssignmentsAsync(roleId);
    public Task<IReadOnlyList<AccessRoleAssignmentDto>> GetMemberRoleAssignmentsAsync(Guid memberId) => _access.GetMemberRoleAssignmentsAsync(memberId);
    public Task<IReadOnlyList<AccessRoleScopeOptionDto>> GetRoleAssignmentScopesAsync(string scopeType) => _access.GetRoleAssignmentScopesAsync(scopeType);
    public Task AssignRoleAsync(string roleId, AccessRoleAssignmentCreateDto payload) => _access.AssignRoleAsync(roleId, payload);
    public Task EndRoleAssignmentAsync(Guid assignmentId, long revision) => _access.EndRoleAssignmentAsync(assignmentId, revision);
    public Task<IReadOnlyList<RoleCapabilityGrantDto>> GetRolePermissionsAsync(string roleId) => _access.GetRolePermissionsAsync(roleId);
    public Task<MemberAuthorizationOverviewDto> GetMemberAuthorizationOverviewAsync(Guid memberId) => _access.GetMemberAuthorizationOverviewAsync(memberId);

    /// <summary>Grants (enabled) or revokes a role's permission on a target within one scope.</summary>
    public Task UpdateRolePermissionAsync(string roleId, string targetId, bool enabled, string scopeType, string? scopeReference, long expectedPolicyRevision)
        => _access.UpdateRolePermissionAsync(roleId, targetId, new RoleCapabilityGrantUpdateDto(enabled, scopeType, scopeReference, expectedPolicyRevision));

    /// <summary>Replaces the roles allowed on a target; returns the policy with its new revision.</summary>
    public Task<TargetPolicyDto> SavePolicyAsync(string targetId, IReadOnlyList<string> roles, long revision)
        => _access.UpdatePolicyAsync(targetId, roles, revision);

    /// <summary>Replaces a role's function area (its ordered navigation ids).</summary>
    public Task<FunctionAreaRoleDto> SaveFunctionAreaRoleAsync(string roleId, IReadOnlyList<string> navigationIds, long revision)
        => _access.UpdateFunctionAreaRoleAsync(roleId, navigationIds, revision);

    public Task<IReadOnlyList<QuavivelMemberLookupDto>> SearchMembersAsync(string query, CancellationToken ct = default)
        => _organization.SearchMembersAsync(query, MemberSearchLimit, ct);
}
