using FireDB.Shared.Contracts;
using FireDB.Shared.Enums;

namespace FireDB.Shared.DTOs.Media;

/// <summary>
/// Metadata sent beside a media file (multipart part "metadata") or in an offline sync batch;
/// ContentType and OriginalFilename also describe the file part itself.
/// </summary>
public sealed record FirstGlimpseMediaMetadataDto : IDeviceIdentified, IGeoTagged
{
    public string ClientId { get; init; } = string.Empty;
    public string ClientMediaId { get; init; } = string.Empty;
    public string Einsatznummer { get; init; } = string.Empty;
    public FirstGlimpseMediaType MediaType { get; init; }
    public string ContentType { get; init; } = "application/octet-stream";
    public string OriginalFilename { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
    public string? Sha256 { get; init; }
    public string DeviceId { get; init; } = string.Empty;
    public string CreatedBy { get; init; } = string.Empty;
    public DateTimeOffset CapturedAtUtc { get; init; }
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    public double? AccuracyMeters { get; init; }
}
