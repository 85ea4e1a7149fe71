/*
 * Immutable record describing a shift type within a calendar for JSON exchange, optionally with
 * its role requirements.
 */
namespace FireDB.Shared.ShiftPlanning;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Both trailing parameters default to null, so callers may omit them, and a missing JSON duration
/// or requirements list becomes null rather than zero or empty.
/// </summary>
public sealed record ShiftTypeSummary(
    [property: JsonPropertyName("shift_type_id")] Guid ShiftTypeId,
    [property: JsonPropertyName("calendar_id")] Guid CalendarId,
    string Code,
    string Name,
    [property: JsonPropertyName("short_name")] string ShortName,
    string Color,
    [property: JsonPropertyName("is_active")] bool IsActive,
    int Version,
    [property: JsonPropertyName("default_duration_minutes")] int? DefaultDurationMinutes = null,
    IReadOnlyList<ShiftTypeRoleRequirement>? Requirements = null);
