/*
 * Carries one view's fullscreen theme state as an immutable record serialized to JSON.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// JsonPropertyName attributes pin the wire names, so renaming a parameter leaves the JSON
/// unchanged.
/// </summary>
public sealed record FullscreenThemeDto(
    [property: JsonPropertyName("viewKey")] string ViewKey,
    [property: JsonPropertyName("inheritsGlobal")] bool InheritsGlobal,
    [property: JsonPropertyName("effectiveTokens")] IReadOnlyDictionary<string, string> EffectiveTokens,
    [property: JsonPropertyName("overrideTokens")] IReadOnlyDictionary<string, string> OverrideTokens,
    [property: JsonPropertyName("themeVersion")] int ThemeVersion);
