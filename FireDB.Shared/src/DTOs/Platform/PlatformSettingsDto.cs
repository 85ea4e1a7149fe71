/*
 * Bundles the whole platform configuration into one JSON object: grouped section records, the list
 * of branding asset records, and one revision number with audit fields that cover the whole set.
 */
namespace FireDB.Shared.DTOs.Platform;

using System.Text.Json.Serialization;

/// <summary>
/// License and BrandingAssets appear here but have no property in the update record.
/// SettingsRevision is a long, the same type as the update's ExpectedRevision.
/// </summary>
public sealed record PlatformSettingsDto(
    [property: JsonPropertyName("general")]
    PlatformGeneralSettingsDto General,
    [property: JsonPropertyName("platformAddress")]
    PlatformAddressDto PlatformAddress,
    [property: JsonPropertyName("mail")]
    PlatformMailSettingsDto Mail,
    [property: JsonPropertyName("license")]
    PlatformLicenseSettingsDto License,
    [property: JsonPropertyName("documents")]
    PlatformDocumentSettingsDto Documents,
    [property: JsonPropertyName("appearance")]
    PlatformAppearanceSettingsDto Appearance,
    [property: JsonPropertyName("brandingAssets")]
    IReadOnlyList<PlatformAssetDto> BrandingAssets,
    [property: JsonPropertyName("settingsRevision")]
    long SettingsRevision,
    [property: JsonPropertyName("updatedAtUtc")]
    DateTimeOffset UpdatedAtUtc,
    [property: JsonPropertyName("updatedBy")]
    string UpdatedBy);
