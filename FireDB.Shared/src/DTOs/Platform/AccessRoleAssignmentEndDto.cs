/*
 * Immutable record pairing an optional EffectiveTo time with an ExpectedRevision number.
 */
namespace FireDB.Shared.DTOs.Platform;

public sealed record AccessRoleAssignmentEndDto(
    DateTimeOffset? EffectiveTo,
    long ExpectedRevision);
