/*
 * Immutable records that carry input for shift planning: assignment roles, shift types with nested
 * requirement lists, and shift occurrences. Multi-word properties get explicit snake_case JSON
 * names, while single-word ones such as Code or Title keep the serializer's default naming.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

public sealed record ShiftAssignmentRoleWrite(
    string Code,
    [property: JsonPropertyName("display_name")]
    string DisplayName,
    string Description,
    [property: JsonPropertyName("sort_order")]
    int SortOrder,
    [property: JsonPropertyName("expected_version")]
    int? ExpectedVersion = null);

/// <summary>
/// Requirements nests ShiftTypeRequirementWrite entries. When omitted, it defaults to null, which
/// differs from an empty list.
/// </summary>
public sealed record ShiftTypeWrite(
    string Code,
    string Name,
    [property: JsonPropertyName("short_name")]
    string ShortName,
    string Description,
    string Color,
    [property: JsonPropertyName("default_duration_minutes")]
    int? DefaultDurationMinutes,
    [property: JsonPropertyName("expected_version")]
    int? ExpectedVersion = null,
    IReadOnlyList<ShiftTypeRequirementWrite>? Requirements = null);

/// <summary>
/// Points to an assignment role by its Guid and does not embed a ShiftAssignmentRoleWrite.
/// </summary>
public sealed record ShiftTypeRequirementWrite(
    [property: JsonPropertyName("assignment_role_id")]
    Guid AssignmentRoleId,
    [property: JsonPropertyName("required_count")]
    int RequiredCount,
    [property: JsonPropertyName("sort_order")]
    int SortOrder);

/// <summary>
/// CalendarId may be null, but ShiftTypeId is required. Status is a plain string here, not an enum.
/// </summary>
public sealed record ShiftOccurrenceWrite(
    [property: JsonPropertyName("calendar_id")]
    Guid? CalendarId,
    [property: JsonPropertyName("shift_type_id")]
    Guid ShiftTypeId,
    string Title,
    [property: JsonPropertyName("starts_at_utc")]
    DateTimeOffset StartsAtUtc,
    [property: JsonPropertyName("ends_at_utc")]
    DateTimeOffset EndsAtUtc,
    string Status,
    string Note,
    [property: JsonPropertyName("expected_version")]
    int? ExpectedVersion = null);
