using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// The platform's public address and the time zone it runs in.
/// </summary>
public sealed record PlatformAddressDto(
    [property: JsonPropertyName("publicBaseUrl")] string? PublicBaseUrl,
    [property: JsonPropertyName("timeZoneId")] string? TimeZoneId);
