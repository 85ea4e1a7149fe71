/*
 * Immutable record for one member of an access role; the assignment id, type and scope are
 * optional and default to null.
 */
namespace FireDB.Shared.DTOs.Platform;

public sealed record AccessRoleMemberDto(
    string MemberId,
    string DisplayName,
    string Status,
    string? AssignmentId = null,
    string? AssignmentType = null,
    string? ScopeType = null,
    string? ScopeReference = null);
