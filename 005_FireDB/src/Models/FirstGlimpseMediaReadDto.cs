using System.Text.Json.Serialization;

namespace FireDB.Models;

/// <summary>
/// Metadata for one uploaded incident photo or video; the file itself is fetched through
/// download_url.
/// </summary>
public sealed class FirstGlimpseMediaReadDto
{
    [JsonPropertyName("mediaId")]
    public string media_id { get; set; } = string.Empty;

    [JsonPropertyName("clientMediaId")]
    public string client_media_id { get; set; } = string.Empty;

    /// <summary>
    /// No JsonPropertyName here or on sha256, latitude and longitude, so these bind by member name;
    /// renaming them breaks deserialization.
    /// </summary>
    public string einsatznummer { get; set; } = string.Empty;

    [JsonPropertyName("mediaType")]
    public string media_type { get; set; } = string.Empty;

    [JsonPropertyName("contentType")]
    public string content_type { get; set; } = string.Empty;

    [JsonPropertyName("sizeBytes")]
    public long size_bytes { get; set; }

    [JsonPropertyName("originalFilename")]
    public string original_filename { get; set; } = string.Empty;

    [JsonPropertyName("storedFilename")]
    public string stored_filename { get; set; } = string.Empty;

    public string sha256 { get; set; } = string.Empty;

    /// <summary>
    /// Non-nullable, so a missing timestamp deserializes as DateTimeOffset.MinValue instead of
    /// null.
    /// </summary>
    [JsonPropertyName("capturedAtUtc")]
    public DateTimeOffset captured_at_utc { get; set; }

    [JsonPropertyName("uploadedAtUtc")]
    public DateTimeOffset uploaded_at_utc { get; set; }

    [JsonPropertyName("deviceId")]
    public string device_id { get; set; } = string.Empty;

    [JsonPropertyName("createdBy")]
    public string? created_by { get; set; }

    [JsonPropertyName("syncState")]
    public string sync_state { get; set; } = string.Empty;

    [JsonPropertyName("downloadUrl")]
    public string download_url { get; set; } = string.Empty;

    [JsonPropertyName("captureType")]
    public string? capture_type { get; set; }

    [JsonPropertyName("sourceApp")]
    public string? source_app { get; set; }

    [JsonPropertyName("clientId")]
    public string? client_id { get; set; }

    [JsonPropertyName("fahrzeugId")]
    public string? fahrzeug_id { get; set; }

    [JsonPropertyName("fahrzeugKennung")]
    public string? fahrzeug_kennung { get; set; }

    [JsonPropertyName("fahrzeugName")]
    public string? fahrzeug_name { get; set; }

    [JsonPropertyName("fahrzeugfuehrerMitgliedId")]
    public string? fahrzeugfuehrer_mitglied_id { get; set; }

    [JsonPropertyName("fahrzeugfuehrerName")]
    public string? fahrzeugfuehrer_name { get; set; }

    /// <summary>
    /// Location fields are nullable; media captured without a fix leaves them all null.
    /// </summary>
    public double? latitude { get; set; }

    public double? longitude { get; set; }

    [JsonPropertyName("accuracyMeters")]
    public double? accuracy_meters { get; set; }

    [JsonPropertyName("locationTimestampUtc")]
    public DateTimeOffset? location_timestamp_utc { get; set; }
}
