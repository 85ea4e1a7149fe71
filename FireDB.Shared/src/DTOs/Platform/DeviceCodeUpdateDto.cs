/*
 * Carries one device code, serialized under the JSON name deviceCode.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

public sealed record DeviceCodeUpdateDto(
    [property: JsonPropertyName("deviceCode")] string DeviceCode);
