using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// Write side of the local FireDB availability store.
/// </summary>
public sealed record ShiftInternalAvailabilityWrite(
    [property: JsonPropertyName("availability_id")] Guid AvailabilityId,
    string Status,
    [property: JsonPropertyName("start_utc")] DateTimeOffset StartUtc,
    [property: JsonPropertyName("end_utc")] DateTimeOffset EndUtc,
    [property: JsonPropertyName("member_id")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? MemberId = null);
