/*
 * Describes a device with camelCase JSON keys mapped onto snake_case properties. Status defaults
 * to "pending", and the platform, version, model, vehicle and timestamp fields stay null unless
 * sent.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models;

public sealed class FireBuddyPendingDeviceDto
{
    [JsonPropertyName("deviceId")]
    public string device_id { get; set; } = "";

    [JsonPropertyName("clientId")]
    public string client_id { get; set; } = "";

    [JsonPropertyName("status")]
    public string status { get; set; } = "pending";

    [JsonPropertyName("platform")]
    public string? platform { get; set; }

    [JsonPropertyName("appVersion")]
    public string? app_version { get; set; }

    [JsonPropertyName("build")]
    public string? build { get; set; }

    [JsonPropertyName("deviceModel")]
    public string? device_model { get; set; }

    [JsonPropertyName("fahrzeugId")]
    public string? fahrzeug_id { get; set; }

    [JsonPropertyName("lastSeenAtUtc")]
    public DateTimeOffset? last_seen_at_utc { get; set; }

    [JsonPropertyName("confirmedAtUtc")]
    public DateTimeOffset? confirmed_at_utc { get; set; }

    /// <summary>
    /// Joins device id, client id and last contact with " · ". Last contact is converted to local
    /// time as dd.MM.yyyy HH:mm, or reads "kein Kontakt" when null, so ids "A" and "B" with no
    /// contact give "A · B · kein Kontakt".
    /// </summary>
    public string AnzeigeText =>
        $"{device_id} · {client_id} · {last_seen_at_utc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "kein Kontakt"}";
}
