/*
 * Immutable positional record holding one member's role assignment, its scope and effective
 * period; EffectiveTo is nullable, and equality compares MissingCapabilities by reference, not
 * contents.
 */
namespace FireDB.Shared.DTOs.Platform;

public sealed record AccessRoleAssignmentDto(
    string AssignmentId,
    string MemberId,
    string MemberDisplayName,
    string RoleId,
    string RoleDisplayName,
    string RoleType,
    string ScopeType,
    string ScopeReference,
    string ScopeDisplayName,
    DateTimeOffset EffectiveFrom,
    DateTimeOffset? EffectiveTo,
    bool Active,
    string Readiness,
    IReadOnlyList<string> MissingCapabilities,
    long Revision);
