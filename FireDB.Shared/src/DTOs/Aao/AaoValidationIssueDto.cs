/*
 * Record for one validation problem; Code and Message keep default JSON names, while the entity
 * fields use snake_case.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Aao;

public sealed record AaoValidationIssueDto(
    string Code,
    string Message,
    [property: JsonPropertyName("entity_type")]
    string? EntityType,
    [property: JsonPropertyName("entity_id")]
    Guid? EntityId);
