/*
 * Holds how a shift's planned window compares with its recorded time, serialized with snake_case
 * JSON names; only the actual duration is non-nullable, so every planned-side figure may be
 * absent.
 */
using System;
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// Any of the nullable values can come back as null independently, so consumers check each one
/// before doing arithmetic with it.
/// </summary>
public sealed record ShiftTimeDeviation(
    [property: JsonPropertyName("planned_start_utc")] DateTimeOffset? PlannedStartUtc,
    [property: JsonPropertyName("planned_end_utc")] DateTimeOffset? PlannedEndUtc,
    [property: JsonPropertyName("planned_seconds")] double? PlannedSeconds,
    [property: JsonPropertyName("actual_seconds")] double ActualSeconds,
    [property: JsonPropertyName("start_delta_seconds")] double? StartDeltaSeconds,
    [property: JsonPropertyName("end_delta_seconds")] double? EndDeltaSeconds,
    [property: JsonPropertyName("missing_seconds")] double? MissingSeconds,
    [property: JsonPropertyName("additional_seconds")] double? AdditionalSeconds);
