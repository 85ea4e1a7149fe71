/*
 * Request body for creating an Ortswehr. The name is initialized to an empty string, and every
 * other field is nullable.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models;

public sealed class OrtswehrCreateDto
{
    [JsonPropertyName("ortswehr_name")]
    public string ortswehr_name { get; set; } = string.Empty;

    [JsonPropertyName("ortswehr_strasse")]
    public string? ortswehr_strasse { get; set; }

    /// <summary>
    /// The postal code is an int, so leading zeros cannot be kept and a missing value stays null.
    /// </summary>
    [JsonPropertyName("ortswehr_plz")]
    public int? ortswehr_plz { get; set; }

    [JsonPropertyName("ortswehr_ort")]
    public string? ortswehr_ort { get; set; }

    [JsonPropertyName("ortswehr_obm")]
    public string? ortswehr_obm { get; set; }

    [JsonPropertyName("ortswehr_stvobm1")]
    public string? ortswehr_stvobm1 { get; set; }

    [JsonPropertyName("ortswehr_stvobm2")]
    public string? ortswehr_stvobm2 { get; set; }
}
