/*
 * Sealed records carry the latest state of each vehicle and a list of such states as JSON. Each
 * property's JSON key is fixed by its JsonPropertyName in snake_case. Being records with init-only
 * properties, they are built once, and new values come from with-expressions rather than mutation.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// Contains the latest known business + technical state per vehicle.
/// </summary>
public sealed record VehicleTableauDto
{
    /// <summary>
    /// The string in JsonPropertyName is the wire key, so renaming the C# property is harmless, but
    /// changing this string breaks readers of existing payloads.
    /// </summary>
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    /// <summary>
    /// Non-nullable strings start as empty, so a key that is missing from the JSON reads back as ""
    /// rather than null.
    /// </summary>
    [JsonPropertyName("vehicle_id")]
    public string VehicleId { get; init; } = string.Empty;

    [JsonPropertyName("firebuddy_device_id")]
    public string FireBuddyDeviceId { get; init; } = string.Empty;

    [JsonPropertyName("status_code")]
    public string StatusCode { get; init; } = string.Empty;

    [JsonPropertyName("status_label")]
    public string StatusLabel { get; init; } = string.Empty;

    [JsonPropertyName("incident_id")]
    public string? IncidentId { get; init; }

    [JsonPropertyName("latitude")]
    public double? Latitude { get; init; }

    [JsonPropertyName("longitude")]
    public double? Longitude { get; init; }

    [JsonPropertyName("location_accuracy_m")]
    public double? LocationAccuracyM { get; init; }

    [JsonPropertyName("location_recorded_at_utc")]
    public DateTimeOffset? LocationRecordedAtUtc { get; init; }

    /// <summary>
    /// Non-nullable DateTimeOffset values fall back to DateTimeOffset.MinValue when the key is
    /// missing.
    /// </summary>
    [JsonPropertyName("device_recorded_at_utc")]
    public DateTimeOffset DeviceRecordedAtUtc { get; init; }

    [JsonPropertyName("server_received_at_utc")]
    public DateTimeOffset ServerReceivedAtUtc { get; init; }

    [JsonPropertyName("last_seen_at_utc")]
    public DateTimeOffset LastSeenAtUtc { get; init; }

    [JsonPropertyName("source_app")]
    public string SourceApp { get; init; } = string.Empty;

    [JsonPropertyName("app_version")]
    public string AppVersion { get; init; } = string.Empty;

    /// <summary>The payload version this client writes.</summary>
    public const int PayloadVersionCurrent = 1;

    /// <summary>
    /// The const above is static and System.Text.Json does not serialize it, so this value stays 0
    /// unless the writer sets it to PayloadVersionCurrent.
    /// </summary>
    [JsonPropertyName("payload_version")]
    public int PayloadVersion { get; init; }

    [JsonPropertyName("row_version")]
    public int RowVersion { get; init; }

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

    [JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; init; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset UpdatedAt { get; init; }

    [JsonPropertyName("is_stale")]
    public bool IsStale { get; init; }

    /// <summary>
    /// Nothing in this record links AgeSeconds to IsStale; both are kept exactly as sent.
    /// </summary>
    [JsonPropertyName("age_seconds")]
    public int? AgeSeconds { get; init; }

    /// <summary>
    /// Plain int counters default to 0, so a missing key cannot be told apart from a real 0.
    /// </summary>
    [JsonPropertyName("fms_status")]
    public int FmsStatus { get; init; }

    [JsonPropertyName("einsatzabschnitt")]
    public string? Einsatzabschnitt { get; init; }

    [JsonPropertyName("fahrzeugfuehrer")]
    public string? Fahrzeugfuehrer { get; init; }

    [JsonPropertyName("fuehrungskraefte")]
    public int Fuehrungskraefte { get; init; }

    [JsonPropertyName("mannschaft_staerke")]
    public int MannschaftStaerke { get; init; }

    [JsonPropertyName("staerke")]
    public int Staerke { get; init; }

    [JsonPropertyName("pa_traeger")]
    public int PaTraeger { get; init; }
}

/// <summary>
/// Response model for latest vehicle state collection.
/// </summary>
public sealed record VehicleTableauListResponseDto
{
    /// <summary>
    /// A response without "items" keeps this empty list; record equality compares the list by
    /// reference.
    /// </summary>
    [JsonPropertyName("items")]
    public List<VehicleTableauDto> Items { get; init; } = new();

    /// <summary>
    /// Count is set on its own, and nothing here keeps it equal to Items.Count.
    /// </summary>
    [JsonPropertyName("count")]
    public int Count { get; init; }
}
