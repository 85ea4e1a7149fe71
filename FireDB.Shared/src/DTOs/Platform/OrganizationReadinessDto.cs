/*
 * Immutable record of member counts and station-assignment counts, with one boolean readiness
 * flag.
 */
namespace FireDB.Shared.DTOs.Platform;

public sealed record OrganizationReadinessDto(
    int MembersTotal,
    int ActiveMembers,
    int StationAssigned,
    int StationMissing,
    int ActiveStationMissing,
    int StationInvalid,
    bool ReadyFor037B);
