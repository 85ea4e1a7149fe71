/*
 * Catalogue entry as read back, keyed by an integer katalog_id; the text fields are nullable, so a
 * missing key leaves them null.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models.AusruestungModels
{ 
 public class AusruestungKatalogReadDto
{
    [JsonPropertyName("katalog_id")]
    public int KatalogId { get; set; }

    [JsonPropertyName("typ")]
    public string? Typ { get; set; }

    [JsonPropertyName("hersteller")]
    public string? Hersteller { get; set; }

    [JsonPropertyName("modell")]
    public string? Modell { get; set; }
}
}
