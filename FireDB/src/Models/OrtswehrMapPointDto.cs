/*
 * Describes one Ortswehr as a map marker with its address fields, coordinates, a label and its
 * vehicle list.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models;

public sealed class OrtswehrMapPointDto
{
    [JsonPropertyName("ortswehr_id")]
    public string? ortswehr_id { get; set; }

    [JsonPropertyName("ortswehr_name")]
    public string? ortswehr_name { get; set; }

    [JsonPropertyName("ortswehr_strasse")]
    public string? ortswehr_strasse { get; set; }

    [JsonPropertyName("ortswehr_plz")]
    public int? ortswehr_plz { get; set; }

    [JsonPropertyName("ortswehr_ort")]
    public string? ortswehr_ort { get; set; }

    /// <summary>
    /// lat and lon are not nullable, so a JSON payload that omits them deserializes them as 0.
    /// </summary>
    [JsonPropertyName("lat")]
    public double lat { get; set; }

    [JsonPropertyName("lon")]
    public double lon { get; set; }

    [JsonPropertyName("label")]
    public string? label { get; set; }

    /// <summary>
    /// Starts as an empty list, so callers can iterate it without a null check when the JSON omits
    /// it.
    /// </summary>
    [JsonPropertyName("fahrzeuge")]
    public List<OrtswehrVehicleDto> fahrzeuge { get; set; } = new();
}
