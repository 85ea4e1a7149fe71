/*
 * Maps a device status record with camelCase JSON keys onto snake_case properties, so the
 * attribute, not the property name, sets each wire key. Device and client ids default to empty
 * strings and the registered and assigned flags to false. Vehicle details, both timestamps and the
 * message stay null when their keys are absent.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models;

public sealed class FireBuddyDeviceStatusDto
{
    [JsonPropertyName("deviceId")]
    public string device_id { get; set; } = "";

    [JsonPropertyName("clientId")]
    public string client_id { get; set; } = "";

    /// <summary>
    /// Falls back to "unknown" when the payload has no status key.
    /// </summary>
    [JsonPropertyName("status")]
    public string status { get; set; } = "unknown";

    [JsonPropertyName("registered")]
    public bool registered { get; set; }

    [JsonPropertyName("assigned")]
    public bool assigned { get; set; }

    [JsonPropertyName("fahrzeugId")]
    public string? fahrzeug_id { get; set; }

    [JsonPropertyName("fahrzeugKennung")]
    public string? fahrzeug_kennung { get; set; }

    [JsonPropertyName("fahrzeugart")]
    public string? fahrzeugart { get; set; }

    [JsonPropertyName("fahrzeugKennzeichen")]
    public string? fahrzeug_kennzeichen { get; set; }

    [JsonPropertyName("lastSeenAtUtc")]
    public DateTimeOffset? last_seen_at_utc { get; set; }

    [JsonPropertyName("confirmedAtUtc")]
    public DateTimeOffset? confirmed_at_utc { get; set; }

    [JsonPropertyName("message")]
    public string? message { get; set; }
}
