/*
 * Immutable record of a simulated role grant on a scoped target, with assignment and
 * eligible-actor counts, an existing-grant flag and a text summary.
 */
namespace FireDB.Shared.DTOs.Platform;

public sealed record AccessPolicySimulationDto(
    string RoleId,
    string TargetId,
    string ScopeType,
    string ScopeReference,
    int ActiveAssignments,
    int PotentiallyEligibleActors,
    bool CurrentGrantExists,
    string Summary);
