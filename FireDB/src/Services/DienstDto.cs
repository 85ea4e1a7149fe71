/*
 * Records for services and per-member attendance rows, whose JsonPropertyName attributes fix the
 * JSON names over any naming policy.
 */
using System.Text.Json.Serialization;

namespace FireDB.Services;

public record DienstDto
{
    [JsonPropertyName("dienst_id")] public string? dienst_id { get; init; }
    [JsonPropertyName("dienstnummer")] public string? dienstnummer { get; init; }
    /// <summary>
    /// The JSON name "dienststartdatum" binds to the property dienstdatum.
    /// </summary>
    [JsonPropertyName("dienststartdatum")] public DateTime? dienstdatum { get; init; }
    [JsonPropertyName("dienstthema")] public string? dienstthema { get; init; }
}

public record DienstteilnahmeRow
{
    [JsonPropertyName("dienst_id")] public Guid dienst_id { get; init; }
    [JsonPropertyName("mitglied_id")] public Guid mitglied_id { get; init; }
    /// <summary>
    /// The name fields start as empty strings, so JSON that omits them leaves "" rather than null.
    /// </summary>
    [JsonPropertyName("mitgliedvorname")] public string mitgliedvorname { get; init; } = "";
    [JsonPropertyName("mitgliednachname")] public string mitgliednachname { get; init; } = "";
}
