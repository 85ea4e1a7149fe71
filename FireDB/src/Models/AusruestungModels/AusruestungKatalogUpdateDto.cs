/*
 * Update body for a catalogue entry identified by katalog_id; it carries hersteller and modell but
 * no typ, so typ cannot change through it.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models.AusruestungModels
{ 
 public class AusruestungKatalogUpdateDto
{
    [JsonPropertyName("katalog_id")]
    public int KatalogId { get; set; }

    [JsonPropertyName("hersteller")]
    public string Hersteller { get; set; } = "";

    [JsonPropertyName("modell")]
    public string Modell { get; set; } = "";
}
}
