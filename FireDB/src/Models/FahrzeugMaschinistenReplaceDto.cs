/*
 * Same JSON shape as FahrzeugMaschinistenIdsDto: one mitglied_ids list, empty by default.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models;

public sealed class FahrzeugMaschinistenReplaceDto
{
    [JsonPropertyName("mitglied_ids")]
    public List<string> mitglied_ids { get; set; } = new();
}
