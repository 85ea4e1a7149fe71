/*
 * Organization lookup entry whose Id and Name serialize as ortswehr_id and ortswehr_name.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Aao;

public sealed record AaoOrganizationLookupDto(
    [property: JsonPropertyName("ortswehr_id")] string Id,
    [property: JsonPropertyName("ortswehr_name")] string Name);
