/*
 * Bundles the resolved availability of one vehicle. It holds the effective state and confidence,
 * findings split into hard blockers, soft blockers, warnings and capability issues, and the source
 * evidence behind them. Multi-word members carry explicit snake_case JSON names, while Confidence
 * and Warnings follow the serializer's naming policy. The validity window bounds are optional, but
 * ResolvedAt is always present.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Vehicle;

public sealed record VehicleOperationalAvailabilityDto(
    [property: JsonPropertyName("vehicle_id")] Guid VehicleId,
    [property: JsonPropertyName("effective_state")] string EffectiveState,
    string Confidence,
    [property: JsonPropertyName("hard_blockers")] IReadOnlyList<VehicleAvailabilityFactDto> HardBlockers,
    [property: JsonPropertyName("soft_blockers")] IReadOnlyList<VehicleAvailabilityFactDto> SoftBlockers,
    IReadOnlyList<VehicleAvailabilityFactDto> Warnings,
    [property: JsonPropertyName("capability_issues")] IReadOnlyList<VehicleAvailabilityFactDto> CapabilityIssues,
    [property: JsonPropertyName("source_evidence")] IReadOnlyList<VehicleSourceEvidenceDto> SourceEvidence,
    [property: JsonPropertyName("valid_from")] DateTimeOffset? ValidFrom,
    [property: JsonPropertyName("valid_until")] DateTimeOffset? ValidUntil,
    [property: JsonPropertyName("resolved_at")] DateTimeOffset ResolvedAt);
