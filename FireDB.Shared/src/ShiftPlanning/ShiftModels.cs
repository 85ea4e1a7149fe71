/*
 * Records carried as JSON for shift planning: read models for a single occurrence, a user's own
 * shifts, and per-month and per-year counts, plus a write model for calendars. Some properties get
 * fixed snake_case JSON names through JsonPropertyName, and the rest are named by whatever
 * settings the serializer uses. ShiftOccurrenceDetail and MyShiftSummary both derive from
 * ShiftOccurrenceSummary and forward their shared fields to its constructor.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// Adds the note, the full assignment list, the per-role assignments under "assignment_roles" and
/// the event history to the base fields. Every shared parameter is forwarded to the base unchanged,
/// with the later ones passed by name.
/// </summary>
public sealed record ShiftOccurrenceDetail(
    Guid OccurrenceId,
    Guid CalendarId,
    Guid ShiftTypeId,
    string ShiftTypeName,
    string Title,
    DateTimeOffset StartsAtUtc,
    DateTimeOffset EndsAtUtc,
    string Status,
    int Version,
    string CalendarName,
    string CalendarTimeZone,
    string ShiftTypeColor,
    int AssignmentCount,
    Guid? VehicleId,
    string VehicleDisplayName,
    string StaffingState,
    Guid? SeriesId,
    string SeriesName,
    bool IsSeriesException,
    string Note,
    IReadOnlyList<ShiftAssignmentSummary> Assignments,
    [property: JsonPropertyName("assignment_roles")]
    IReadOnlyList<ShiftAssignmentRoleSummary> AssignmentRoles,
    IReadOnlyList<ShiftEventSummary> History)
    : ShiftOccurrenceSummary(
        OccurrenceId,
        CalendarId,
        ShiftTypeId,
        ShiftTypeName,
        Title,
        StartsAtUtc,
        EndsAtUtc,
        Status,
        Version,
        CalendarName,
        CalendarTimeZone,
        ShiftTypeColor,
        AssignmentCount,
        VehicleId,
        VehicleDisplayName,
        StaffingState: StaffingState,
        SeriesId: SeriesId,
        SeriesName: SeriesName,
        IsSeriesException: IsSeriesException);

/// <summary>One entry of an occurrence's event history.</summary>
public sealed record ShiftEventSummary(
    [property: JsonPropertyName("event_id")] Guid EventId,
    [property: JsonPropertyName("event_type")] string EventType,
    [property: JsonPropertyName("occurred_at")] DateTimeOffset OccurredAt,
    [property: JsonPropertyName("actor_display_name")] string? ActorDisplayName = null,
    [property: JsonPropertyName("details")] string? Details = null);

/// <summary>
/// Holds one occurrence with a single assignment under "assignment". Calendar name, time zone,
/// colour, assignment count, vehicle and staffing state are not passed to the base, so those base
/// parameters take their declared defaults.
/// </summary>
public sealed record MyShiftSummary(
    Guid OccurrenceId,
    Guid CalendarId,
    Guid ShiftTypeId,
    string ShiftTypeName,
    string Title,
    DateTimeOffset StartsAtUtc,
    DateTimeOffset EndsAtUtc,
    string Status,
    int Version,
    Guid? SeriesId,
    string SeriesName,
    bool IsSeriesException,
    [property: JsonPropertyName("assignment")]
    ShiftAssignmentSummary Assignment)
    : ShiftOccurrenceSummary(
        OccurrenceId,
        CalendarId,
        ShiftTypeId,
        ShiftTypeName,
        Title,
        StartsAtUtc,
        EndsAtUtc,
        Status,
        Version,
        SeriesId: SeriesId,
        SeriesName: SeriesName,
        IsSeriesException: IsSeriesException);

/// <summary>
/// StaffingCounts maps string keys to counts and defaults to null, so readers must handle a month
/// without that breakdown.
/// </summary>
public sealed record ShiftMonthSummary(
    int Month,
    [property: JsonPropertyName("occurrence_count")]
    int OccurrenceCount,
    [property: JsonPropertyName("assigned_count")]
    int AssignedCount,
    [property: JsonPropertyName("cancelled_count")]
    int CancelledCount,
    [property: JsonPropertyName("staffing_counts")]
    IReadOnlyDictionary<string, int>? StaffingCounts = null);

/// <summary>
/// Carries the calendar's time zone string next to its list of month summaries for one year.
/// </summary>
public sealed record ShiftYearSummary(
    [property: JsonPropertyName("calendar_id")]
    Guid CalendarId,
    int Year,
    [property: JsonPropertyName("time_zone")]
    string TimeZone,
    IReadOnlyList<ShiftMonthSummary> Months);

/// <summary>
/// Uses an explicit constructor and properties instead of positional parameters, which lets
/// JsonPropertyName sit directly on OrtswehrId, TimeZone and ExpectedVersion. Deconstruct gives
/// back positional deconstruction.
/// </summary>
public sealed record ShiftCalendarWrite
{
    /// <summary>
    /// System.Text.Json can bind this constructor when deserializing because each parameter name
    /// matches a property name, ignoring case, so renaming only one side breaks that binding.
    /// </summary>
    public ShiftCalendarWrite(
        int? OrtswehrId,
        string Name,
        string Description,
        string TimeZone,
        string Color,
        int? ExpectedVersion = null)
    {
        this.OrtswehrId = OrtswehrId;
        this.Name = Name;
        this.Description = Description;
        this.TimeZone = TimeZone;
        this.Color = Color;
        this.ExpectedVersion = ExpectedVersion;
    }

    [JsonPropertyName("ortswehr_id")]
    public int? OrtswehrId { get; init; }

    public string Name { get; init; }

    public string Description { get; init; }

    [JsonPropertyName("time_zone")]
    public string TimeZone { get; init; }

    public string Color { get; init; }

    [JsonPropertyName("expected_version")]
    public int? ExpectedVersion { get; init; }

    /// <summary>
    /// Yields the values in the same order as the constructor parameters, so deconstruction lines
    /// up with construction.
    /// </summary>
    public void Deconstruct(
        out int? OrtswehrId,
        out string Name,
        out string Description,
        out string TimeZone,
        out string Color,
        out int? ExpectedVersion)
    {
        OrtswehrId = this.OrtswehrId;
        Name = this.Name;
        Description = this.Description;
        TimeZone = this.TimeZone;
        Color = this.Color;
        ExpectedVersion = this.ExpectedVersion;
    }
}
