/*
 * Holds one documentation entry for an incident as a sealed record with init-only properties, each
 * mapped to a snake_case JSON name so System.Text.Json reads and writes it in that form. String
 * properties start as empty strings rather than null, so callers need no null checks on them when
 * a property is absent from the JSON.
 */
namespace FireDB.Shared.DTOs.Platform;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record IncidentDocumentationEntryDto
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("incident_id")]
    public string IncidentId { get; init; } = string.Empty;

    [JsonPropertyName("incident_number_snapshot")]
    public string IncidentNumberSnapshot { get; init; } = string.Empty;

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

    [JsonPropertyName("payload_version")]
    public int PayloadVersion { get; init; }

    [JsonPropertyName("event_summary")]
    public string EventSummary { get; init; } = string.Empty;

    [JsonPropertyName("reference_type")]
    public string ReferenceType { get; init; } = string.Empty;

    [JsonPropertyName("reference_id")]
    public string ReferenceId { get; init; } = string.Empty;

    /// <summary>
    /// Unlike the other strings, this one defaults to "not_required", which an entry keeps when
    /// gps_status is missing from the JSON.
    /// </summary>
    [JsonPropertyName("gps_status")]
    public string GpsStatus { get; init; } = "not_required";

    [JsonPropertyName("app_version")]
    public string AppVersion { get; init; } = string.Empty;

    /// <summary>
    /// Non-nullable, so an absent value deserializes as default(DateTimeOffset), while a JSON null
    /// here fails deserialization.
    /// </summary>
    [JsonPropertyName("occurred_at_utc")]
    public DateTimeOffset OccurredAtUtc { get; init; }

    /// <summary>
    /// Nullable, unlike OccurredAtUtc, so a missing or null value stays null instead of becoming
    /// the minimum date.
    /// </summary>
    [JsonPropertyName("client_created_at_utc")]
    public DateTimeOffset? ClientCreatedAtUtc { get; init; }

    [JsonPropertyName("server_received_at_utc")]
    public DateTimeOffset ServerReceivedAtUtc { get; init; }

    [JsonPropertyName("member_id")]
    public Guid? MemberId { get; init; }

    [JsonPropertyName("vehicle_id")]
    public string VehicleId { get; init; } = string.Empty;

    /// <summary>
    /// Latitude, longitude, accuracy and the location time are all nullable, so an entry without a
    /// position carries nulls rather than zero coordinates.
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
    public string FreeText { get; init; } = string.Empty;

    /// <summary>
    /// JsonElement keeps the raw JSON of any shape; when the property is absent it stays default
    /// with ValueKind Undefined, so check the kind before reading it.
    /// </summary>
    [JsonPropertyName("structured_data_json")]
    public JsonElement StructuredDataJson { get; init; }

    [JsonPropertyName("media_refs_json")]
    public JsonElement MediaRefsJson { get; init; }

    [JsonPropertyName("correlation_id")]
    public string CorrelationId { get; init; } = string.Empty;

    [JsonPropertyName("causation_id")]
    public Guid? CausationId { get; init; }

    [JsonPropertyName("supersedes_entry_id")]
    public Guid? SupersedesEntryId { get; init; }

    [JsonPropertyName("created_by_user_id")]
    public string CreatedByUserId { get; init; } = string.Empty;

    /// <summary>
    /// DeletedAtUtc stays null and the other deletion fields stay empty when the JSON carries no
    /// deletion data.
    /// </summary>
    [JsonPropertyName("deleted_at_utc")]
    public DateTimeOffset? DeletedAtUtc { get; init; }

    [JsonPropertyName("deleted_by_user_id")]
    public string DeletedByUserId { get; init; } = string.Empty;

    [JsonPropertyName("delete_reason")]
    public string DeleteReason { get; init; } = string.Empty;

    [JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; init; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset UpdatedAt { get; init; }
}
