/*
 * Holds one conflict between a member's recorded availability and an occurrence of a shift. Its
 * properties serialize under snake_case JSON names through System.Text.Json attributes. It carries
 * identifiers, UTC participation and overlap windows, coverage and resolution state strings, a
 * hidden-details flag and optional display names.
 */
using System;
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// OccurrenceId and DetailsHidden are the only non-nullable value types here; every other Guid, int
/// and DateTimeOffset is nullable, so a conflict can lack a member, assignment or time window. The
/// last three strings default to null, so callers may leave them out.
/// </summary>
public sealed record ShiftAbsenceConflict(
    [property: JsonPropertyName("member_id")]
    Guid? MemberId,
    [property: JsonPropertyName("availability_id")]
    Guid? AvailabilityId,
    [property: JsonPropertyName("availability_version")]
    int? AvailabilityVersion,
    [property: JsonPropertyName("assignment_id")]
    Guid? AssignmentId,
    [property: JsonPropertyName("occurrence_id")]
    Guid OccurrenceId,
    [property: JsonPropertyName("participation_start_utc")]
    DateTimeOffset? ParticipationStartUtc,
    [property: JsonPropertyName("participation_end_utc")]
    DateTimeOffset? ParticipationEndUtc,
    [property: JsonPropertyName("overlap_start_utc")]
    DateTimeOffset? OverlapStartUtc,
    [property: JsonPropertyName("overlap_end_utc")]
    DateTimeOffset? OverlapEndUtc,
    [property: JsonPropertyName("slot_id")]
    Guid? SlotId,
    [property: JsonPropertyName("role_id")]
    Guid? RoleId,
    [property: JsonPropertyName("vehicle_id")]
    Guid? VehicleId,
    [property: JsonPropertyName("coverage_state")]
    string CoverageState,
    [property: JsonPropertyName("resolution_status")]
    string ResolutionStatus,
    [property: JsonPropertyName("details_hidden")]
    bool DetailsHidden,
    [property: JsonPropertyName("exchange_request_id")]
    Guid? ExchangeRequestId,
    [property: JsonPropertyName("occurrence_title")]
    string OccurrenceTitle = null,
    [property: JsonPropertyName("position_name")]
    string PositionName = null,
    [property: JsonPropertyName("vehicle_name")]
    string VehicleName = null);
