/*
 * Immutable record describing one assignment role within a calendar, with snake_case JSON names on
 * most properties.
 */
namespace FireDB.Shared.ShiftPlanning;

using System;
using System.Text.Json.Serialization;

/// <summary>
/// Code, Description and Version have no JsonPropertyName, so their JSON names follow the
/// serializer's naming policy.
/// </summary>
public sealed record ShiftAssignmentRoleSummary(
    [property: JsonPropertyName("assignment_role_id")] Guid AssignmentRoleId,
    [property: JsonPropertyName("calendar_id")] Guid CalendarId,
    string Code,
    [property: JsonPropertyName("display_name")] string DisplayName,
    string Description,
    [property: JsonPropertyName("is_active")] bool IsActive,
    [property: JsonPropertyName("sort_order")] int SortOrder,
    int Version);
