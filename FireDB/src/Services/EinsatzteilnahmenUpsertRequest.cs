/*
 * Request body for upserting one participation entry, sent with snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace FireDB.Services;
public record EinsatzteilnahmenUpsertRequest
{
    [JsonPropertyName("einsatznummer")] public string einsatznummer { get; init; } = "";
    /// <summary>
    /// mitglied_id is a string here, while EinsatzteilnahmeRow reads it as a Guid.
    /// </summary>
    [JsonPropertyName("mitglied_id")] public string mitglied_id { get; init; } = "";
    [JsonPropertyName("fahrzeug_id")] public int? fahrzeug_id { get; init; }
    /// <summary>
    /// This property has a public setter, unlike the others, so it can change after construction.
    /// </summary>
    [JsonPropertyName("fahrzeug_kennung")] public string? fahrzeug_kennung { get; set; }
    [JsonPropertyName("funktion")] public string funktion { get; init; } = "";
    [JsonPropertyName("pa_getragen")] public bool pa_getragen { get; init; }
}
