/*
 * Carries the editable fields that a new revision of a time entry writes.
 */
using System;
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// Unsealed, unlike the read records.
/// </summary>
public record ShiftTimeRevisionWrite(
    [property: JsonPropertyName("actual_start_utc")] DateTimeOffset ActualStartUtc,
    [property: JsonPropertyName("actual_end_utc")] DateTimeOffset ActualEndUtc,
    [property: JsonPropertyName("time_zone")] string TimeZone,
    string? Note);
