/*
 * Binds one vehicle entry and its Eingewiesen flag to snake_case JSON keys, and adds a computed
 * label.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models;

public sealed class MitgliedFahrzeugEinweisungDto
{
    [JsonPropertyName("fahrzeug_id")]
    public string FahrzeugId { get; set; } = "";

    [JsonPropertyName("fahrzeug_typ")]
    public string FahrzeugTyp { get; set; } = "";

    [JsonPropertyName("fahrzeug_kennung")]
    public string FahrzeugKennung { get; set; } = "";

    [JsonPropertyName("fahrzeug_klarname")]
    public string? FahrzeugKlarname { get; set; }

    [JsonPropertyName("eingewiesen")]
    public bool Eingewiesen { get; set; }

    /// <summary>
    /// Not serialized. It returns FahrzeugKlarname, or FahrzeugTyp when the plain name is null,
    /// empty or whitespace.
    /// </summary>
    [JsonIgnore]
    public string FahrzeugBezeichnung =>
        !string.IsNullOrWhiteSpace(FahrzeugKlarname)
            ? FahrzeugKlarname
            : FahrzeugTyp;
}
