/*
 * Immutable records whose JsonPropertyName attributes map snake_case JSON fields onto summaries of
 * shift-planning stations, calendars and per-role staffing requirements, for use with
 * System.Text.Json.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning
{
    /// <summary>
    /// The station id is a string here but an int in ShiftCalendarSummary, so with default
    /// System.Text.Json options the JSON must carry it as a string here and as a number there.
    /// </summary>
    public sealed record ShiftPlanningStationSummary(
        [property: JsonPropertyName("ortswehr_id")] string OrtswehrId,
        [property: JsonPropertyName("ortswehr_name")] string Name);

    public sealed record ShiftCalendarSummary(
        [property: JsonPropertyName("calendar_id")] Guid CalendarId,
        [property: JsonPropertyName("ortswehr_id")] int OrtswehrId,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("description")] string Description,
        [property: JsonPropertyName("time_zone")] string TimeZone,
        [property: JsonPropertyName("color")] string Color,
        [property: JsonPropertyName("is_active")] bool IsActive,
        [property: JsonPropertyName("version")] int Version);

    /// <summary>
    /// RequiredCount and SortOrder are plain ints with no range check, so zero or negative values
    /// deserialize unchanged.
    /// </summary>
    public sealed record ShiftTypeRoleRequirement(
        [property: JsonPropertyName("assignment_role_id")] Guid AssignmentRoleId,
        [property: JsonPropertyName("display_name")] string DisplayName,
        [property: JsonPropertyName("required_count")] int RequiredCount,
        [property: JsonPropertyName("sort_order")] int SortOrder);
}
