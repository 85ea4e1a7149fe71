using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Aao;

/// <summary>
/// Id is the station's number, as the request DTOs send ortswehr_id.
/// </summary>
public sealed record AaoOrganizationLookupDto(
    [property: JsonPropertyName("ortswehr_id")] int Id,
    [property: JsonPropertyName("ortswehr_name")] string Name);
