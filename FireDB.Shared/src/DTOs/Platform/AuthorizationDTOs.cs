/*
 * Immutable records that carry role capability grants, requested grant changes,
 * effective-authorization queries and the individual factors of an authorization result.
 */
namespace FireDB.Shared.DTOs.Platform;

public sealed record RoleCapabilityGrantDto(
    string RoleId,
    string TargetId,
    string TargetDisplayName,
    string Domain,
    string Action,
    string ScopeType,
    string? ScopeReference,
    string Sensitivity,
    long Revision,
    DateTimeOffset CreatedAtUtc);

public sealed record RoleCapabilityGrantUpdateDto(
    bool Enabled,
    string ScopeType,
    string? ScopeReference,
    long ExpectedPolicyRevision);

/// <summary>
/// Only MemberId and TargetId are required; the scope, legal entity and role fields default to null
/// when omitted.
/// </summary>
public sealed record EffectiveAuthorizationRequestDto(
    string MemberId,
    string TargetId,
    string? ResourceScopeType = null,
    string? ResourceScopeReference = null,
    string? LegalEntityId = null,
    string? RequiredRoleId = null);

public sealed record AuthorizationFactorDto(
    string Key,
    string Label,
    bool Satisfied,
    string Detail);
