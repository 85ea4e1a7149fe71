/*
 * Describes one recorded shift-time entry as a serializable record, tracking its revision and
 * approval state together with its actual times and a nested deviation summary.
 */
using System;
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// Parameters without JsonPropertyName, such as Kind, Status and Note, serialize under their C#
/// names unless a naming policy applies; Approved nests another entry of this same type.
/// </summary>
public sealed record ShiftTimeEntry(
    [property: JsonPropertyName("entry_id")] Guid EntryId,
    [property: JsonPropertyName("member_id")] Guid MemberId,
    [property: JsonPropertyName("station_id")] int StationId,
    string Kind,
    string Status,
    int Version,
    int Revision,
    [property: JsonPropertyName("current_revision")] int CurrentRevision,
    [property: JsonPropertyName("approved_revision")] int? ApprovedRevision,
    [property: JsonPropertyName("approved_at")] DateTimeOffset? ApprovedAt,
    [property: JsonPropertyName("actual_start_utc")] DateTimeOffset ActualStartUtc,
    [property: JsonPropertyName("actual_end_utc")] DateTimeOffset ActualEndUtc,
    [property: JsonPropertyName("time_zone")] string TimeZone,
    string? Note,
    string Origin,
    ShiftTimeDeviation Deviation,
    [property: JsonPropertyName("current_plan_changed")] bool CurrentPlanChanged = false,
    ShiftTimeEntry? Approved = null);
