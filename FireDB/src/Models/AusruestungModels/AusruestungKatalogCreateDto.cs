/*
 * Request body for a new catalogue entry that maps PascalCase properties to lowercase JSON keys;
 * all three fields default to empty strings.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models.AusruestungModels
{ 
 public class AusruestungKatalogCreateDto
{
    [JsonPropertyName("hersteller")]
    public string Hersteller { get; set; } = "";

    [JsonPropertyName("typ")]
    public string Typ { get; set; } = "";

    [JsonPropertyName("modell")]
    public string Modell { get; set; } = "";
}
}
