/*
 * Two JSON shapes for one item record: the create shape is sent without an identifier, and the
 * read shape holds the same fields plus a beladung_id Guid. Every property carries a
 * JsonPropertyName equal to its own snake_case name, so the JSON keys stay fixed whatever naming
 * policy the serializer options use.
 */
using System;
using System.Text.Json.Serialization;

namespace FireDB.Models
{
    public sealed class BeladungItemCreateDto
    {
        [JsonPropertyName("beladung_name")] public string beladung_name { get; set; } = "";
        [JsonPropertyName("beladung_hersteller")] public string? beladung_hersteller { get; set; }
        [JsonPropertyName("beladung_typ")] public string? beladung_typ { get; set; }
        /// <summary>
        /// Nullable dates stay null when the key is absent or null, so callers can tell a missing
        /// date apart from a real one.
        /// </summary>
        [JsonPropertyName("beladung_pruefdatum")] public DateTime? beladung_pruefdatum { get; set; }
        [JsonPropertyName("beladung_ablaufdatum")] public DateTime? beladung_ablaufdatum { get; set; }
        [JsonPropertyName("beladung_eb")] public bool beladung_eb { get; set; }
        [JsonPropertyName("beladung_groesse")] public string? beladung_groesse { get; set; }
        [JsonPropertyName("beladung_farbe")] public string? beladung_farbe { get; set; }
        /// <summary>
        /// Defaults to 1: System.Text.Json keeps the initializer when the key is missing, so an
        /// omitted count deserializes as 1, while an explicit 0 stays 0.
        /// </summary>
        [JsonPropertyName("beladung_anzahl")] public int beladung_anzahl { get; set; } = 1;
        [JsonPropertyName("beladung_geraetefach")] public string? beladung_geraetefach { get; set; }
        [JsonPropertyName("beladung_freitext")] public string? beladung_freitext { get; set; }
        /// <summary>
        /// The vehicle reference is a string, not a Guid; it is sent as an empty string if the
        /// caller never sets it.
        /// </summary>
        [JsonPropertyName("fahrzeug_id")] public string fahrzeug_id { get; set; } = "";
    }

    public sealed class BeladungItemReadDto
    {
        /// <summary>
        /// This is the only member the create shape lacks; a missing key deserializes as
        /// Guid.Empty.
        /// </summary>
        [JsonPropertyName("beladung_id")] public Guid beladung_id { get; set; }
        [JsonPropertyName("beladung_name")] public string beladung_name { get; set; } = "";
        [JsonPropertyName("beladung_hersteller")] public string? beladung_hersteller { get; set; }
        [JsonPropertyName("beladung_typ")] public string? beladung_typ { get; set; }
        [JsonPropertyName("beladung_pruefdatum")] public DateTime? beladung_pruefdatum { get; set; }
        [JsonPropertyName("beladung_ablaufdatum")] public DateTime? beladung_ablaufdatum { get; set; }
        [JsonPropertyName("beladung_eb")] public bool beladung_eb { get; set; }
        [JsonPropertyName("beladung_groesse")] public string? beladung_groesse { get; set; }
        [JsonPropertyName("beladung_farbe")] public string? beladung_farbe { get; set; }
        [JsonPropertyName("beladung_anzahl")] public int beladung_anzahl { get; set; } = 1;
        [JsonPropertyName("beladung_geraetefach")] public string? beladung_geraetefach { get; set; }
        [JsonPropertyName("beladung_freitext")] public string? beladung_freitext { get; set; }
        [JsonPropertyName("fahrzeug_id")] public string fahrzeug_id { get; set; } = "";
    }
}
