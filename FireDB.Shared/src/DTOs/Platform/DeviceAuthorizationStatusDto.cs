/*
 * Immutable JSON record reporting whether device authorization is configured, whether the default
 * code is active, and minimum length.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

public sealed record DeviceAuthorizationStatusDto(
    [property: JsonPropertyName("configured")] bool Configured,
    [property: JsonPropertyName("defaultCodeActive")] bool DefaultCodeActive,
    [property: JsonPropertyName("minimumLength")] int MinimumLength);
