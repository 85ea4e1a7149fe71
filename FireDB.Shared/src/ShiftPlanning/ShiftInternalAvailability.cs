using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// One row from the local FireDB availability store.
/// </summary>
public sealed record ShiftInternalAvailability(
    [property: JsonPropertyName("availability_id")] Guid AvailabilityId,
    [property: JsonPropertyName("member_id")] Guid MemberId,
    [property: JsonPropertyName("station_id")] int StationId,
    string Status,
    string Origin,
    [property: JsonPropertyName("start_utc")] DateTimeOffset StartUtc,
    [property: JsonPropertyName("end_utc")] DateTimeOffset EndUtc,
    [property: JsonPropertyName("is_active")] bool IsActive,
    int Version);
