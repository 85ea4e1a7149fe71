/*
 * Wraps member ids under the JSON key mitglied_ids; the list starts empty, not null.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models;

public sealed class FahrzeugMaschinistenIdsDto
{
    [JsonPropertyName("mitglied_ids")]
    public List<string> mitglied_ids { get; set; } = new();
}
