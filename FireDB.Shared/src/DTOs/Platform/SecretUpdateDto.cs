/*
 * Wraps a single secret string sent under the JSON name value.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

public sealed record SecretUpdateDto(
    [property: JsonPropertyName("value")] string Value);
