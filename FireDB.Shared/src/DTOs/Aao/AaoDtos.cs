/*
 * Records that carry AAO catalogs, resolve requests, strength figures, qualification requirements
 * and operational traces as JSON through System.Text.Json. Snake_case names are fixed per property
 * with JsonPropertyName. Properties without that attribute take their JSON name from whatever
 * serializer options are in use.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Aao;

/// <summary>
/// Strengths, Locations and Scopes have no JsonPropertyName, so renaming them changes their JSON
/// keys unless a naming policy decides the keys instead.
/// </summary>
public sealed record AaoCatalogsDto(
    [property: JsonPropertyName("damage_types")] IReadOnlyList<AaoCatalogItemDto> DamageTypes,
    [property: JsonPropertyName("time_profiles")] IReadOnlyList<AaoCatalogItemDto> TimeProfiles,
    IReadOnlyList<AaoCatalogItemDto> Strengths,
    [property: JsonPropertyName("qualification_profiles")] IReadOnlyList<AaoCatalogItemDto> QualificationProfiles,
    IReadOnlyList<AaoCatalogItemDto> Locations,
    IReadOnlyList<AaoCatalogItemDto> Scopes);

/// <summary>
/// OrtswehrId and AaoEinsatzortId default to null, so callers may leave them out when constructing
/// the record.
/// </summary>
public sealed record AaoResolveRequestDto(
    [property: JsonPropertyName("aao_id")] Guid AaoId,
    [property: JsonPropertyName("schadenart_id")] Guid SchadenartId,
    DateTimeOffset Timestamp,
    [property: JsonPropertyName("ortswehr_id")] int? OrtswehrId = null,
    [property: JsonPropertyName("aao_einsatzort_id")] Guid? AaoEinsatzortId = null);

/// <summary>
/// TotalCount is stored as its own value; nothing here checks that it equals the sum of the other
/// three counts.
/// </summary>
public sealed record AaoStrengthDto(
    [property: JsonPropertyName("leader_count")] int LeaderCount,
    [property: JsonPropertyName("subleader_count")] int SubleaderCount,
    [property: JsonPropertyName("crew_count")] int CrewCount,
    [property: JsonPropertyName("total_count")] int TotalCount,
    [property: JsonPropertyName("display_mode")] string DisplayMode,
    [property: JsonPropertyName("display_value")] string DisplayValue);

/// <summary>
/// QualificationId and FunctionId are both nullable, and nothing here enforces that either one is
/// set.
/// </summary>
public sealed record AaoQualificationRequirementDto(
    [property: JsonPropertyName("requirement_type")] string RequirementType,
    [property: JsonPropertyName("qualification_id")] Guid? QualificationId,
    [property: JsonPropertyName("function_id")] Guid? FunctionId,
    int Quantity,
    [property: JsonPropertyName("is_mandatory")] bool IsMandatory,
    [property: JsonPropertyName("display_name")] string DisplayName);

/// <summary>
/// Details keeps each value as a raw JsonElement, so readers must check its ValueKind before taking
/// it as a string, number or object.
/// </summary>
public sealed record AaoOperationalTraceDto(
    string Code,
    IReadOnlyDictionary<string, JsonElement> Details);
