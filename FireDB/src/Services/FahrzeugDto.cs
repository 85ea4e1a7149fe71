/*
 * Record holding fahrzeug_kennung, fahrzeug_typ and fahrzeug_kennzeichen under the same JSON
 * names. Each defaults to an empty string when absent.
 */
using System.Text.Json.Serialization;

namespace FireDB.Services;

public record FahrzeugDto
{
    [JsonPropertyName("fahrzeug_kennung")]      public string fahrzeug_kennung { get; init; } = "";
    [JsonPropertyName("fahrzeug_typ")]          public string fahrzeug_typ     { get; init; } = "";
    [JsonPropertyName("fahrzeug_kennzeichen")]  public string fahrzeug_kennzeichen { get; init; } = "";
}
