/*
 * Immutable record carrying a list of role identifiers plus an ExpectedRevision number.
 */
namespace FireDB.Shared.DTOs.Platform;

public sealed record TargetPolicyUpdateDto(
    IReadOnlyList<string> RoleIds,
    long ExpectedRevision);
