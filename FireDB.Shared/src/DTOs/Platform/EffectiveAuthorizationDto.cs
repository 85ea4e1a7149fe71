/*
 * Immutable records carrying authorization results: one member-target decision with its
 * capabilities, roles, scopes and factors, and a per-member overview that nests role and
 * permission entries.
 */
using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// Each scope is an untyped string-to-object map, so consumers must cast its values.
/// </summary>
public sealed record EffectiveAuthorizationDto(
    string MemberId,
    string TargetId,
    bool Allowed,
    string ReasonCode,
    IReadOnlyList<string> EffectiveCapabilities,
    IReadOnlyList<string> ContributingRoles,
    IReadOnlyList<IReadOnlyDictionary<string, object>> EffectiveScopes,
    IReadOnlyList<AuthorizationFactorDto> Factors,
    long AuthRevision,
    long PolicyRevision);

public sealed record MemberAuthorizationRoleDto(
    string RoleId,
    string DisplayName,
    string RoleType,
    string ScopeDisplayName,
    bool Active);

/// <summary>
/// Scopes and contributing roles appear here by display name, not by id.
/// </summary>
public sealed record MemberAuthorizationPermissionDto(
    string TargetId,
    string DisplayName,
    string Description,
    string Domain,
    IReadOnlyList<string> ScopeDisplayNames,
    IReadOnlyList<string> ContributingRoleNames);

/// <summary>
/// Active here is member-level; each nested role entry carries its own Active flag.
/// </summary>
public sealed record MemberAuthorizationOverviewDto(
    string MemberId,
    string DisplayName,
    bool Active,
    IReadOnlyList<MemberAuthorizationRoleDto> Roles,
    IReadOnlyList<MemberAuthorizationPermissionDto> Permissions,
    long AuthRevision,
    long PolicyRevision);
