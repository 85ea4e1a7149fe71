/*
 * Wraps a list of vehicle ids under the JSON key fahrzeug_ids. It starts empty rather than null.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models;

public sealed class MitgliedMaschinistenFahrzeugeDto
{
    [JsonPropertyName("fahrzeug_ids")]
    public List<string> fahrzeug_ids { get; set; } = new();
}
