/*
 * Holds the two platform accent colors as strings, serialized under fixed camelCase JSON names.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

public sealed record PlatformAppearanceSettingsDto(
    [property: JsonPropertyName("primaryAccentColor")] string PrimaryAccentColor,
    [property: JsonPropertyName("secondaryAccentColor")] string SecondaryAccentColor);
