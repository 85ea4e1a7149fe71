/*
 * Immutable record describing a stored recurring shift series as it travels over JSON, with
 * snake_case wire names fixed by the JsonPropertyName attributes.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// Name, Weekdays and Version carry no attribute, so their JSON names come from the property names
/// and any naming policy in the serializer options; renaming those three changes the wire format,
/// while renaming the others does not.
/// </summary>
public sealed record ShiftSeriesSummary(
    [property: JsonPropertyName("series_id")] Guid SeriesId,
    [property: JsonPropertyName("calendar_id")] Guid CalendarId,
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
    [property: JsonPropertyName("generated_until")] DateOnly? GeneratedUntil,
    [property: JsonPropertyName("is_active")] bool IsActive,
    int Version);
