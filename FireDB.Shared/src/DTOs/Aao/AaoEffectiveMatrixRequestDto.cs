/*
 * Asks for the effective matrix of one AAO at a timestamp; AaoId and Timestamp are required, while
 * the four filters default to null.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Aao;

public sealed record AaoEffectiveMatrixRequestDto(
    [property: JsonPropertyName("aao_id")] Guid AaoId,
    DateTimeOffset Timestamp,
    [property: JsonPropertyName("scope_type")] string? ScopeType = null,
    [property: JsonPropertyName("ortswehr_id")] int? OrganizationId = null,
    [property: JsonPropertyName("aao_einsatzort_id")] Guid? LocationId = null,
    [property: JsonPropertyName("external_reference")] string? ExternalReference = null);
