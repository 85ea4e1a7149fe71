/*
 * Request body for updating a vehicle tableau entry, with snake_case JSON names. Only the status
 * code, device timestamp and payload version are non-nullable; the location, motion, battery and
 * app fields are optional.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

public sealed record VehicleTableauUpdateRequestDto
{
    public VehicleTableauUpdateRequestDto()
    {
    }

    /// <summary>
    /// If status_code is absent from the JSON, this initializer's value stays, so the status is
    /// VehicleStatusDto.Unknown rather than null.
    /// </summary>
    [JsonPropertyName("status_code")]
    public string StatusCode { get; init; } = VehicleStatusDto.Unknown;

    [JsonPropertyName("incident_id")]
    public string? IncidentId { get; init; }

    /// <summary>
    /// Not nullable, so a payload without device_recorded_at_utc deserializes to
    /// default(DateTimeOffset).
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

    [JsonPropertyName("heading_degrees")]
    public double? HeadingDegrees { get; init; }

    [JsonPropertyName("speed_mps")]
    public double? SpeedMps { get; init; }

    [JsonPropertyName("altitude_m")]
    public double? AltitudeM { get; init; }

    [JsonPropertyName("status_detail")]
    public string? StatusDetail { get; init; }

    [JsonPropertyName("battery_level_percent")]
    public int? BatteryLevelPercent { get; init; }

    [JsonPropertyName("is_charging")]
    public bool? IsCharging { get; init; }

    [JsonPropertyName("app_version")]
    public string? AppVersion { get; init; }

    /// <summary>
    /// If payload_version is omitted, the value is VehicleTableauDto.PayloadVersionCurrent.
    /// </summary>
    [JsonPropertyName("payload_version")]
    public int PayloadVersion { get; init; } = VehicleTableauDto.PayloadVersionCurrent;
}
