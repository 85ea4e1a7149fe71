/*
 * Immutable records describe a member's access profile, its organizational scopes and the access
 * targets, shaped for JSON exchange; AccessMeDto embeds OrganizationalScopeDto entries.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// Fixed JSON names decouple the wire format from the C# names; omitted arguments leave scopes
/// null, readiness as ScopeMissing and each scope mode as Disabled.
/// </summary>
public sealed record AccessMeDto(
    [property: JsonPropertyName("memberId")] string MemberId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("roles")] IReadOnlyList<string> Roles,
    [property: JsonPropertyName("allowedTargets")] IReadOnlyList<string> AllowedTargets,
    [property: JsonPropertyName("authRevision")] long AuthRevision,
    [property: JsonPropertyName("accessPolicyRevision")] long AccessPolicyRevision,
    [property: JsonPropertyName("enforcementMode")] string EnforcementMode,
    [property: JsonPropertyName("organizationalScopes")] IReadOnlyList<OrganizationalScopeDto>? OrganizationalScopes = null,
    [property: JsonPropertyName("scopeReadiness")] string ScopeReadiness = "ScopeMissing",
    [property: JsonPropertyName("quavivelScopeMode")] string QuavivelScopeMode = "Disabled",
    [property: JsonPropertyName("vehicleScopeMode")] string VehicleScopeMode = "Disabled",
    [property: JsonPropertyName("respiratoryScopeMode")] string RespiratoryScopeMode = "Disabled");

/// <summary>
/// Both identifiers default to null, so a scope may carry only its Type.
/// </summary>
public sealed record OrganizationalScopeDto(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("organizationUnitId")] string? OrganizationUnitId = null,
    [property: JsonPropertyName("memberId")] string? MemberId = null);

/// <summary>
/// Having no JsonPropertyName attributes, its serialized names follow the serializer's naming
/// policy; Sensitivity defaults to Normal yet may still be passed as null.
/// </summary>
public sealed record AccessTargetDto(
    string TargetId,
    string DisplayName,
    string Application,
    string Domain,
    string TargetType,
    string? ParentId,
    bool Configurable,
    IReadOnlyList<string> AllowedScopes,
    bool SystemCritical,
    string? Description = null,
    string? Sensitivity = "Normal");
