/*
 * Immutable record for one Einsatz, bound to snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace FireDB.Services;

public record EinsatzDto
{
    /// <summary>
    /// default! only silences the nullable warning; if the JSON lacks these fields they stay null.
    /// </summary>
    [JsonPropertyName("einsatz_id")]         public string  einsatz_id        { get; init; } = default!;
    [JsonPropertyName("einsatznummer")]      public string  einsatznummer     { get; init; } = default!;
    /// <summary>
    /// Nullable, so a missing or null date deserializes without error.
    /// </summary>
    [JsonPropertyName("einsatzstartdatum")]  public DateTime? einsatzstartdatum { get; init; }
    [JsonPropertyName("einsatzschadenart")]  public string  einsatzschadenart { get; init; } = "";
    [JsonPropertyName("einsatzstrasse")]     public string  einsatzstrasse    { get; init; } = "";
}
