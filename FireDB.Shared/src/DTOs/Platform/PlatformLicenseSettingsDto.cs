/*
 * Describes license key status without the key itself: a presence flag, a masked string and a
 * nullable update timestamp.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

public sealed record PlatformLicenseSettingsDto(
    [property: JsonPropertyName("hasLicenseKey")] bool HasLicenseKey,
    [property: JsonPropertyName("maskedLicenseKey")] string MaskedLicenseKey,
    [property: JsonPropertyName("updatedAtUtc")] DateTimeOffset? UpdatedAtUtc);
