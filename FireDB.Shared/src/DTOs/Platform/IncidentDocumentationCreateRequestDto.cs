/*
 * Carries the data for creating an incident documentation entry, with each property mapped to a
 * snake_case JSON name by System.Text.Json attributes. Non-nullable strings start as empty
 * strings, so a JSON body that omits them yields "" rather than null. Nullable properties stay
 * null when omitted. Being a sealed record with init-only setters, an instance is fixed once it
 * has been built or deserialized.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

public sealed record IncidentDocumentationCreateRequestDto
{
    [JsonPropertyName("event_type")]
    public string EventType { get; init; } = string.Empty;

    [JsonPropertyName("event_category")]
    public string EventCategory { get; init; } = string.Empty;

    [JsonPropertyName("source_app")]
    public string SourceApp { get; init; } = string.Empty;

    [JsonPropertyName("source_device_id")]
    public string SourceDeviceId { get; init; } = string.Empty;

    [JsonPropertyName("source_record_id")]
    public string SourceRecordId { get; init; } = string.Empty;

    [JsonPropertyName("client_event_id")]
    public string ClientEventId { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to 1 only when the JSON omits the field; an explicit 0 or negative value is kept as
    /// sent.
    /// </summary>
    [JsonPropertyName("payload_version")]
    public int PayloadVersion { get; init; } = 1;

    [JsonPropertyName("event_summary")]
    public string? EventSummary { get; init; }

    [JsonPropertyName("reference_type")]
    public string? ReferenceType { get; init; }

    [JsonPropertyName("reference_id")]
    public string? ReferenceId { get; init; }

    [JsonPropertyName("gps_status")]
    public string? GpsStatus { get; init; }

    [JsonPropertyName("app_version")]
    public string? AppVersion { get; init; }

    /// <summary>
    /// A missing or null timestamp stays null rather than becoming DateTimeOffset.MinValue.
    /// </summary>
    [JsonPropertyName("occurred_at_utc")]
    public DateTimeOffset? OccurredAtUtc { get; init; }

    [JsonPropertyName("client_created_at_utc")]
    public DateTimeOffset? ClientCreatedAtUtc { get; init; }

    [JsonPropertyName("member_id")]
    public string? MemberId { get; init; }

    [JsonPropertyName("vehicle_id")]
    public string? VehicleId { get; init; }

    /// <summary>
    /// Latitude and longitude are independent nullable doubles; nothing here checks their ranges or
    /// requires both to be set together.
    /// </summary>
    [JsonPropertyName("latitude")]
    public double? Latitude { get; init; }

    [JsonPropertyName("longitude")]
    public double? Longitude { get; init; }

    [JsonPropertyName("location_accuracy_m")]
    public double? LocationAccuracyM { get; init; }

    [JsonPropertyName("location_recorded_at_utc")]
    public DateTimeOffset? LocationRecordedAtUtc { get; init; }

    [JsonPropertyName("free_text")]
    public string? FreeText { get; init; }

    /// <summary>
    /// Deserialized object values arrive as JsonElement instances, not CLR primitives. The empty
    /// default applies only when the field is absent; an explicit JSON null sets the property to
    /// null.
    /// </summary>
    [JsonPropertyName("structured_data_json")]
    public Dictionary<string, object?> StructuredDataJson { get; init; } = new();

    /// <summary>
    /// Each media reference is a free-form object deserialized the same way; the list starts empty.
    /// </summary>
    [JsonPropertyName("media_refs_json")]
    public List<Dictionary<string, object?>> MediaRefsJson { get; init; } = new();

    [JsonPropertyName("correlation_id")]
    public string? CorrelationId { get; init; }

    [JsonPropertyName("causation_id")]
    public string? CausationId { get; init; }

    [JsonPropertyName("supersedes_entry_id")]
    public string? SupersedesEntryId { get; init; }

    [JsonPropertyName("created_by_user_id")]
    public string? CreatedByUserId { get; init; }
}
