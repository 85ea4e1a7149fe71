namespace FireDB.Shared.ShiftPlanning;

using System.Text.Json.Serialization;

/// <summary>
/// One page of the change feed. NextCursor resumes the feed; AccessStamp changes when the
/// caller's permissions changed since the last page.
/// </summary>
public sealed record ShiftChangePage(
    IReadOnlyList<ShiftChangeHint> Changes,
    [property: JsonPropertyName("next_cursor")] string? NextCursor,
    [property: JsonPropertyName("has_more")] bool HasMore,
    [property: JsonPropertyName("access_stamp")] string? AccessStamp);

/// <summary>
/// Which read models (planner, own_shifts, staffing, catalog, detail, ...) a change touches; a hint
/// without a calendar id applies to every calendar.
/// </summary>
public sealed record ShiftChangeHint(
    [property: JsonPropertyName("calendar_id")] Guid? CalendarId,
    [property: JsonPropertyName("occurrence_id")] Guid? OccurrenceId,
    [property: JsonPropertyName("read_models")] IReadOnlyList<string> ReadModels,
    [property: JsonPropertyName("aggregate_type")] string? AggregateType = null,
    [property: JsonPropertyName("aggregate_id")] Guid? AggregateId = null,
    [property: JsonPropertyName("target_start")] DateTimeOffset? TargetStart = null,
    [property: JsonPropertyName("target_end")] DateTimeOffset? TargetEnd = null);

public sealed record ShiftNotification(
    [property: JsonPropertyName("notification_id")] Guid NotificationId,
    [property: JsonPropertyName("notification_type")] string NotificationType,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("is_read")] bool IsRead,
    int Version,
    ShiftChangeHint? Target);

public sealed record ShiftUnreadCount(int Count);

public sealed record ShiftNotificationRead(
    [property: JsonPropertyName("notification_id")] Guid NotificationId,
    [property: JsonPropertyName("expected_version")] int ExpectedVersion);

public sealed record ShiftNotificationBatch(IReadOnlyList<ShiftNotificationRead> Notifications);
