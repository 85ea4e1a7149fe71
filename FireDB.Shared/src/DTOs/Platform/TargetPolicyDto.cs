/*
 * Immutable record listing role identifiers for one target, with a revision number.
 */
namespace FireDB.Shared.DTOs.Platform;

public sealed record TargetPolicyDto(
    string TargetId,
    IReadOnlyList<string> RoleIds,
    long Revision);
