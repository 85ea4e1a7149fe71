/*
 * Immutable records for shift-time data, serialized with System.Text.Json: attributed properties
 * carry snake_case JSON names, while Kind, Note and Action keep the serializer's default naming.
 */
namespace FireDB.Shared.ShiftPlanning;

using System.Text.Json.Serialization;

/// <summary>
/// MemberId defaults to null, and with WhenWritingNull it is left out of written JSON entirely
/// rather than written as null.
/// </summary>
public sealed record ShiftTimeEntryWrite(
    [property: JsonPropertyName("entry_id")] Guid EntryId,
    string Kind,
    [property: JsonPropertyName("actual_start_utc")] DateTimeOffset ActualStartUtc,
    [property: JsonPropertyName("actual_end_utc")] DateTimeOffset ActualEndUtc,
    [property: JsonPropertyName("time_zone")] string TimeZone,
    string Note,
    [property: JsonPropertyName("member_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? MemberId = null);

public sealed record ShiftTimePlanWrite(
    [property: JsonPropertyName("entry_id")] Guid EntryId,
    [property: JsonPropertyName("assignment_id")] Guid AssignmentId);

public sealed record ShiftTimeAction(string Action, string Note = "");

public sealed record ShiftTimeSelection(
    [property: JsonPropertyName("entry_id")] Guid EntryId,
    [property: JsonPropertyName("expected_version")] int ExpectedVersion);

public sealed record ShiftTimeBatch(IReadOnlyList<ShiftTimeSelection> Entries);

/// <summary>
/// EventTotal defaults to 0 when not supplied and is kept separate from Total.
/// </summary>
public sealed record ShiftTimeHistory(
    int Total,
    int Offset,
    int Limit,
    IReadOnlyList<ShiftTimeEntry> Items,
    IReadOnlyList<ShiftTimeEvent> Events,
    [property: JsonPropertyName("event_total")] int EventTotal = 0);
