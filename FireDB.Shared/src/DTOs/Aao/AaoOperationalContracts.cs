/*
 * Immutable records carry an operational plan, a preview of what it affects and a commit result as
 * JSON, with explicit snake_case names on most properties. Properties without JsonPropertyName,
 * such as Timestamp, Reason, Warnings and Status, get their names from the serializer's naming
 * policy, or keep their C# names by default.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Aao;

/// <summary>
/// Replacements maps each key Guid to another Guid or to null. ZeitraumId and ScopeId default to
/// null and sit last, because optional parameters must follow required ones.
/// </summary>
public sealed record AaoOperationalPlanDto(
    [property: JsonPropertyName("aao_id")] Guid AaoId,
    DateTimeOffset Timestamp,
    [property: JsonPropertyName("schadenart_id")] Guid SchadenartId,
    [property: JsonPropertyName("vehicle_id")] Guid? VehicleId,
    [property: JsonPropertyName("organization_id")] int? OrganizationId,
    [property: JsonPropertyName("valid_from")] DateTimeOffset ValidFrom,
    [property: JsonPropertyName("valid_until")] DateTimeOffset ValidUntil,
    [property: JsonPropertyName("availability_state")] string AvailabilityState,
    string Reason,
    Dictionary<Guid, Guid?> Replacements,
    [property: JsonPropertyName("suppressed_vehicle_ids")]
    IReadOnlySet<Guid> SuppressedVehicleIds,
    [property: JsonPropertyName("suppress_without_replacement")]
    bool SuppressWithoutReplacement,
    [property: JsonPropertyName("aao_zeitraum_id")] Guid? ZeitraumId = null,
    [property: JsonPropertyName("aao_geltungsbereich_id")] Guid? ScopeId = null);

/// <summary>
/// Substitutions stay as raw JsonElement dictionaries, so this type fixes neither their keys nor
/// their value shapes, and readers must check each element's ValueKind.
/// </summary>
public sealed record AaoOperationalPreviewDto(
    [property: JsonPropertyName("affected_rule_ids")]
    IReadOnlyList<Guid> AffectedRules,
    [property: JsonPropertyName("affected_position_lineages")]
    IReadOnlyList<Guid> AffectedPositions,
    [property: JsonPropertyName("affected_vehicle_snapshot")]
    IReadOnlyList<Guid> AffectedVehicles,
    [property: JsonPropertyName("planned_substitutions")]
    IReadOnlyList<Dictionary<string, JsonElement>> Substitutions,
    [property: JsonPropertyName("suppressed_position_lineages")]
    IReadOnlyList<Guid> Suppressions,
    [property: JsonPropertyName("unresolved_resources")]
    IReadOnlyList<Guid> Unresolved,
    IReadOnlyList<AaoValidationIssueDto> Warnings,
    IReadOnlyList<AaoValidationIssueDto> Conflicts);

/// <summary>
/// OverrideId is nullable, so a result can list vehicle ids and a status without any override id.
/// </summary>
public sealed record AaoOperationalCommitDto(
    [property: JsonPropertyName("override_id")]
    Guid? OverrideId,
    [property: JsonPropertyName("availability_vehicle_ids")]
    IReadOnlyList<Guid> VehicleIds,
    string Status);
