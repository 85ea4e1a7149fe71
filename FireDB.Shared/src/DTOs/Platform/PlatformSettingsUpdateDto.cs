/*
 * Carries a requested change to the settings as JSON, reusing the same section record types that
 * the full settings object returns.
 */
namespace FireDB.Shared.DTOs.Platform;

using System.Text.Json.Serialization;

/// <summary>
/// Holds only five sections, General, PlatformAddress, Mail, Documents and Appearance, so this
/// shape cannot carry License or branding assets.
/// </summary>
public sealed record PlatformSettingsUpdateDto(
    [property: JsonPropertyName("general")]
    PlatformGeneralSettingsDto General,
    [property: JsonPropertyName("platformAddress")]
    PlatformAddressDto PlatformAddress,
    [property: JsonPropertyName("mail")]
    PlatformMailSettingsDto Mail,
    [property: JsonPropertyName("documents")]
    PlatformDocumentSettingsDto Documents,
    [property: JsonPropertyName("appearance")]
    PlatformAppearanceSettingsDto Appearance,
    [property: JsonPropertyName("expectedRevision")]
    long ExpectedRevision);
