/*
 * Partial-update body for an Ortswehr. Each property is left out of the serialized JSON while it
 * is null, so only the fields a caller sets are sent.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models;

public sealed class OrtswehrUpdateDto
{
    /// <summary>
    /// No JsonPropertyName is given, because the C# names already match the snake_case keys.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ortswehr_id { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ortswehr_name { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ortswehr_strasse { get; set; }

    /// <summary>
    /// Null means omitted, so this shape cannot send an explicit null to clear a field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ortswehr_plz { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ortswehr_ort { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ortswehr_obm { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ortswehr_stvobm1 { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ortswehr_stvobm2 { get; set; }
}
