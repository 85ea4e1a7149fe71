/*
 * Defines the JSON shape of one media record. Each property is bound to an explicit camelCase key
 * by JsonPropertyName, so renaming a C# property leaves the JSON unchanged, while editing a key
 * changes what System.Text.Json reads and writes.
 */
using System.Text.Json.Serialization;
using FireDB.Shared.Enums;

namespace FireDB.Shared.DTOs.Media;

/// <summary>
/// Metadata for one uploaded incident photo or video; the file itself is fetched through
/// download_url.
/// </summary>
public sealed class FirstGlimpseMediaReadDto
{
    /// <summary>
    /// Non-nullable strings default to string.Empty, so a key missing from the JSON leaves an empty
    /// string rather than null.
    /// </summary>
    [JsonPropertyName("mediaId")]
    public string MediaId { get; set; } = string.Empty;

    [JsonPropertyName("clientMediaId")]
    public string ClientMediaId { get; set; } = string.Empty;

    [JsonPropertyName("einsatznummer")]
    public string Einsatznummer { get; set; } = string.Empty;

    /// <summary>
    /// JsonStringEnumConverter writes the enum member's name instead of its number, so renaming a
    /// FirstGlimpseMediaType member changes the JSON value; with its default settings it still
    /// accepts integers when reading.
    /// </summary>
    [JsonPropertyName("mediaType")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public FirstGlimpseMediaType MediaType { get; set; }

    [JsonPropertyName("contentType")]
    public string ContentType { get; set; } = string.Empty;

    /// <summary>
    /// A missing sizeBytes deserializes as 0, which cannot be told apart from an actual zero-length
    /// file.
    /// </summary>
    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; set; }

    [JsonPropertyName("originalFilename")]
    public string OriginalFilename { get; set; } = string.Empty;

    [JsonPropertyName("storedFilename")]
    public string StoredFilename { get; set; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>
    /// Non-nullable, so a missing timestamp deserializes as DateTimeOffset.MinValue instead of
    /// null.
    /// </summary>
    [JsonPropertyName("capturedAtUtc")]
    public DateTimeOffset CapturedAtUtc { get; set; }

    [JsonPropertyName("uploadedAtUtc")]
    public DateTimeOffset UploadedAtUtc { get; set; }

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the string.Empty-defaulted strings above, this and the later nullable strings stay
    /// null when their key is absent or null.
    /// </summary>
    [JsonPropertyName("createdBy")]
    public string? CreatedBy { get; set; }

    [JsonPropertyName("syncState")]
    public string SyncState { get; set; } = string.Empty;

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = string.Empty;

    [JsonPropertyName("captureType")]
    public string? CaptureType { get; set; }

    [JsonPropertyName("sourceApp")]
    public string? SourceApp { get; set; }

    [JsonPropertyName("clientId")]
    public string? ClientId { get; set; }

    [JsonPropertyName("fahrzeugId")]
    public string? FahrzeugId { get; set; }

    [JsonPropertyName("fahrzeugKennung")]
    public string? FahrzeugKennung { get; set; }

    [JsonPropertyName("fahrzeugName")]
    public string? FahrzeugName { get; set; }

    [JsonPropertyName("fahrzeugfuehrerMitgliedId")]
    public string? FahrzeugfuehrerMitgliedId { get; set; }

    [JsonPropertyName("fahrzeugfuehrerName")]
    public string? FahrzeugfuehrerName { get; set; }

    /// <summary>
    /// Location fields are nullable; media captured without a fix leaves them all null.
    /// </summary>
    [JsonPropertyName("latitude")]
    public double? Latitude { get; set; }

    [JsonPropertyName("longitude")]
    public double? Longitude { get; set; }

    [JsonPropertyName("accuracyMeters")]
    public double? AccuracyMeters { get; set; }

    /// <summary>
    /// DateTimeOffset keeps whatever offset it is given, so nothing here forces the UtcTimestamp to
    /// actually be in UTC.
    /// </summary>
    [JsonPropertyName("locationTimestampUtc")]
    public DateTimeOffset? LocationTimestampUtc { get; set; }
}
