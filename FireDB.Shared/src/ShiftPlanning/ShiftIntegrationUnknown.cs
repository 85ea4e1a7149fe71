using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// One external subject id with the time it was last received and its event count.
/// </summary>
public sealed record ShiftIntegrationUnknown(
    [property: JsonPropertyName("external_subject_id")] string ExternalSubjectId,
    [property: JsonPropertyName("last_received_at")] DateTimeOffset LastReceivedAt,
    int Events);
