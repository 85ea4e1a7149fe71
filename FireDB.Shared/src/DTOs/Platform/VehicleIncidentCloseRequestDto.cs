/*
 * Carries a vehicle's incident-close event as JSON with snake_case keys for System.Text.Json. It
 * holds a client event id, timestamps, an optional location fix, free text, a structured-data map
 * and version markers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform
{
    public sealed record VehicleIncidentCloseRequestDto
    {
        [JsonPropertyName("client_event_id")]
        public string ClientEventId { get; init; } = string.Empty;

        [JsonPropertyName("occurred_at_utc")]
        public DateTimeOffset? OccurredAtUtc { get; init; }

        [JsonPropertyName("client_created_at_utc")]
        public DateTimeOffset? ClientCreatedAtUtc { get; init; }

        /// <summary>
        /// This is not nullable, so a payload without this key deserializes to
        /// default(DateTimeOffset), unlike the optional timestamps around it.
        /// </summary>
        [JsonPropertyName("device_recorded_at_utc")]
        public DateTimeOffset DeviceRecordedAtUtc { get; init; }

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
        /// System.Text.Json reads object? values as JsonElement. The collection-expression default
        /// leaves an empty map, not null, when the key is absent.
        /// </summary>
        [JsonPropertyName("structured_data_json")]
        public Dictionary<string, object?> StructuredDataJson { get; init; } = [];

        [JsonPropertyName("app_version")]
        public string? AppVersion { get; init; }

        /// <summary>
        /// This defaults to 1 when the key is missing from the JSON.
        /// </summary>
        [JsonPropertyName("payload_version")]
        public int PayloadVersion { get; init; } = 1;
    }
}
