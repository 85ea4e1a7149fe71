/*
 * Immutable record describing one resolved position. It pairs the position's order and lineage
 * with the rule and scope it came from, its vehicle assignments, strength, qualification needs and
 * availability details. Every property except Staerke has its JSON name fixed in snake_case by an
 * attribute.
 */
using FireDB.Shared.DTOs.Vehicle;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Aao;

/// <summary>
/// Record equality compares each parameter, but the two lists compare by reference, so lists with
/// equal contents in different instances make records unequal. Staerke has no JsonPropertyName, so
/// its JSON name follows the serializer's naming policy.
/// </summary>
public sealed record AaoResolvedPositionDto(
    [property: JsonPropertyName("effective_order")]
    int EffectiveOrder,
    [property: JsonPropertyName("position_lineage_id")]
    Guid PositionLineageId,
    [property: JsonPropertyName("vehicle_id")]
    Guid? VehicleId,
    AaoStrengthDto Staerke,
    [property: JsonPropertyName("qualification_requirements")]
    IReadOnlyList<AaoQualificationRequirementDto> QualificationRequirements,
    [property: JsonPropertyName("source_rule_id")]
    Guid SourceRuleId,
    [property: JsonPropertyName("source_rule_lineage_id")]
    Guid SourceRuleLineageId,
    [property: JsonPropertyName("source_scope_id")]
    Guid SourceScopeId,
    [property: JsonPropertyName("replaced_position_lineage_id")]
    Guid? ReplacedPositionLineageId,
    [property: JsonPropertyName("planned_vehicle_id")]
    Guid? PlannedVehicleId,
    [property: JsonPropertyName("effective_vehicle_id")]
    Guid? EffectiveVehicleId,
    [property: JsonPropertyName("availability_state")]
    string AvailabilityState,
    [property: JsonPropertyName("availability_source")]
    string AvailabilitySource,
    [property: JsonPropertyName("availability_reason")]
    string AvailabilityReason,
    [property: JsonPropertyName("operational_availability")]
    VehicleOperationalAvailabilityDto OperationalAvailability,
    [property: JsonPropertyName("operational_trace")]
    IReadOnlyList<AaoOperationalTraceDto> OperationalTrace);
