/*
 * Immutable record carrying the writable fields of a shift series; unlike the summary record, it
 * has no series, calendar, generated-until, active or version fields.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// EffectiveLocalDate and ExpectedVersion default to null, so callers can leave them out, and Name
/// and Weekdays take their JSON names from the serializer options.
/// </summary>
public sealed record ShiftSeriesWrite(
    [property: JsonPropertyName("shift_type_id")] Guid ShiftTypeId,
    string Name,
    [property: JsonPropertyName("start_local_date")] DateOnly StartLocalDate,
    [property: JsonPropertyName("start_local_time")] TimeOnly StartLocalTime,
    [property: JsonPropertyName("end_local_time")] TimeOnly EndLocalTime,
    [property: JsonPropertyName("end_day_offset")] int EndDayOffset,
    [property: JsonPropertyName("recurrence_kind")] string RecurrenceKind,
    [property: JsonPropertyName("recurrence_interval")] int RecurrenceInterval,
    IReadOnlyList<int> Weekdays,
    [property: JsonPropertyName("until_local_date")] DateOnly? UntilLocalDate,
    [property: JsonPropertyName("max_occurrences")] int? MaxOccurrences,
    [property: JsonPropertyName("effective_local_date")] DateOnly? EffectiveLocalDate = null,
    [property: JsonPropertyName("expected_version")] int? ExpectedVersion = null);
