/*
 * A JSON-serializable record summarizing one shift occurrence, with names copied in from its
 * calendar, shift type, vehicle, own assignment role and series, plus staffing figures. Title,
 * Status and Version have no JsonPropertyName, so their JSON names follow the serializer's naming
 * policy. The init-only properties add slot, exchange, evidence and role detail, and each has a
 * default, so only the required positional values must be supplied.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// Optional parameters default to null, zero or false, and StaffingState to "not_evaluated", so
/// callers that know only the occurrence itself can leave them out.
/// </summary>
public record ShiftOccurrenceSummary(
    [property: JsonPropertyName("occurrence_id")] Guid OccurrenceId,
    [property: JsonPropertyName("calendar_id")] Guid CalendarId,
    [property: JsonPropertyName("shift_type_id")] Guid ShiftTypeId,
    [property: JsonPropertyName("shift_type_name")] string ShiftTypeName,
    string Title,
    [property: JsonPropertyName("starts_at_utc")] DateTimeOffset StartsAtUtc,
    [property: JsonPropertyName("ends_at_utc")] DateTimeOffset EndsAtUtc,
    string Status,
    int Version,
    [property: JsonPropertyName("calendar_name")] string? CalendarName = null,
    [property: JsonPropertyName("calendar_time_zone")] string? CalendarTimeZone = null,
    [property: JsonPropertyName("shift_type_color")] string? ShiftTypeColor = null,
    [property: JsonPropertyName("assignment_count")] int AssignmentCount = 0,
    [property: JsonPropertyName("vehicle_id")] Guid? VehicleId = null,
    [property: JsonPropertyName("vehicle_display_name")] string? VehicleDisplayName = null,
    [property: JsonPropertyName("own_assignment_role_id")] Guid? OwnAssignmentRoleId = null,
    [property: JsonPropertyName("own_assignment_role_name")] string? OwnAssignmentRoleName = null,
    [property: JsonPropertyName("staffing_state")] string StaffingState = "not_evaluated",
    [property: JsonPropertyName("series_id")] Guid? SeriesId = null,
    [property: JsonPropertyName("series_name")] string? SeriesName = null,
    [property: JsonPropertyName("is_series_exception")] bool IsSeriesException = false)
{
    [JsonPropertyName("required_slots")]
    public int RequiredSlots { get; init; }

    // Defaults to an empty dictionary rather than null, so keys can be looked up without a null
    // check.
    [JsonPropertyName("exchange_counts")]
    public IReadOnlyDictionary<string, int> ExchangeCounts { get; init; } =
        new Dictionary<string, int>();

    [JsonPropertyName("time_evidence_count")]
    public int TimeEvidenceCount { get; init; }

    [JsonPropertyName("replacement_needed_count")]
    public int ReplacementNeededCount { get; init; }

    // Defaults to "hidden" when no qualification result is set.
    [JsonPropertyName("qualification_status")]
    public string QualificationStatus { get; init; } = "hidden";

    // FilledSlots, OpenSlots and RequiredSlots are set independently; the record neither computes
    // nor checks how they relate.
    [JsonPropertyName("filled_slots")]
    public int FilledSlots { get; init; }

    [JsonPropertyName("open_slots")]
    public int OpenSlots { get; init; }

    // Vehicles and RequiredRoles default to empty arrays, so they are non-null unless a caller
    // sets them to null.
    [JsonPropertyName("vehicles")]
    public IReadOnlyList<ShiftOccurrenceVehicle> Vehicles { get; init; } =
        Array.Empty<ShiftOccurrenceVehicle>();

    [JsonPropertyName("required_roles")]
    public IReadOnlyList<ShiftTypeRoleRequirement> RequiredRoles { get; init; } =
        Array.Empty<ShiftTypeRoleRequirement>();
}
