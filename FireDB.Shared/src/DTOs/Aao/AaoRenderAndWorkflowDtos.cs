/*
 * Defines immutable records for an AAO render or PDF request and for the vehicle, strength and
 * qualification rows of a rendered result, with snake_case JSON names set per property.
 */
using System;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Aao;

/// <summary>
/// Members without JsonPropertyName, such as Mode, are named by the serializer's naming policy
/// instead of snake_case. Leaving out the optional arguments keeps version and scope null and
/// includes both special locations and active overrides.
/// </summary>
public sealed record AaoRenderRequestDto(
    [property: JsonPropertyName("aao_id")] Guid AaoId,
    string Mode,
    [property: JsonPropertyName("effective_timestamp")] DateTimeOffset EffectiveTimestamp,
    [property: JsonPropertyName("version_id")] Guid? VersionId = null,
    [property: JsonPropertyName("scope_filter")] string? ScopeFilter = null,
    [property: JsonPropertyName("include_special_locations")] bool IncludeSpecialLocations = true,
    [property: JsonPropertyName("include_active_overrides")] bool IncludeActiveOverrides = true);

/// <summary>
/// Unlike the render request, VersionId and PaperSize have no defaults, so every caller passes
/// them, though VersionId may be null. Orientation falls back to Landscape.
/// </summary>
public sealed record AaoPdfRequestDto(
    [property: JsonPropertyName("aao_id")] Guid AaoId,
    string Mode,
    [property: JsonPropertyName("effective_timestamp")] DateTimeOffset EffectiveTimestamp,
    [property: JsonPropertyName("version_id")] Guid? VersionId,
    [property: JsonPropertyName("paper_size")] string PaperSize,
    string Orientation = "Landscape",
    [property: JsonPropertyName("scope_filter")] string? ScopeFilter = null,
    [property: JsonPropertyName("include_special_locations")] bool IncludeSpecialLocations = true,
    [property: JsonPropertyName("include_active_overrides")] bool IncludeActiveOverrides = true);

/// <summary>
/// VehicleId is nullable, so a row may carry a DisplayName with no vehicle id.
/// </summary>
public sealed record AaoRenderVehicleDto(
    [property: JsonPropertyName("vehicle_id")] Guid? VehicleId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("call_sign")] string? CallSign,
    [property: JsonPropertyName("station_name")] string? StationName,
    [property: JsonPropertyName("vehicle_type")] string? VehicleType,
    string? Image);

public sealed record AaoRenderStrengthDto(
    [property: JsonPropertyName("profile_name")] string ProfileName,
    [property: JsonPropertyName("display_value")] string DisplayValue);

/// <summary>
/// Summary, like Image on the vehicle record, has no JsonPropertyName and follows the serializer's
/// naming policy.
/// </summary>
public sealed record AaoRenderQualificationDto(
    [property: JsonPropertyName("profile_name")] string ProfileName,
    string Summary);
