/*
 * Defines the JSON shapes for an organization hierarchy: its units, city roles, and
 * responsibilities, each held by a member. It also defines an update request carrying a member id
 * and an optional expected revision. Every property has an explicit JsonPropertyName, so the
 * camelCase wire names stay fixed even if the serializer's naming policy changes. A static catalog
 * holds the fixed list of city roles, built from the same role type that AvailableCityRoles uses.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

public sealed record QuavivelMemberLookupDto(
    [property: JsonPropertyName("memberId")] Guid MemberId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("personalNumber")] string PersonalNumber,
    [property: JsonPropertyName("organizationLabel")] string OrganizationLabel,
    [property: JsonPropertyName("isActive")] bool IsActive,
    [property: JsonPropertyName("appRole")] string AppRole);

/// <summary>
/// OrganizationUnitId is nullable, so a responsibility can be serialized without any unit id.
/// Member nests a full lookup record rather than just the id.
/// </summary>
public sealed record OrganizationResponsibilityDto(
    [property: JsonPropertyName("responsibilityId")] Guid ResponsibilityId,
    [property: JsonPropertyName("responsibilityType")] string ResponsibilityType,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("domain")] string Domain,
    [property: JsonPropertyName("member")] QuavivelMemberLookupDto Member,
    [property: JsonPropertyName("scopeType")] string ScopeType,
    [property: JsonPropertyName("organizationUnitId")] int? OrganizationUnitId,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("updatedAtUtc")] DateTimeOffset UpdatedAtUtc);

public sealed record OrganizationHierarchyDto(
    [property: JsonPropertyName("installationMode")] string InstallationMode,
    [property: JsonPropertyName("organizationName")] string OrganizationName,
    [property: JsonPropertyName("fireDepartmentName")] string? FireDepartmentName,
    [property: JsonPropertyName("units")] IReadOnlyList<OrganizationUnitDto> Units,
    [property: JsonPropertyName("availableCityRoles")] IReadOnlyList<OrganizationRoleDto> AvailableCityRoles,
    [property: JsonPropertyName("responsibilities")] IReadOnlyList<OrganizationResponsibilityDto> Responsibilities,
    [property: JsonPropertyName("authorizationScopeEnforced")] bool AuthorizationScopeEnforced);

/// <summary>
/// ExpectedRevision is nullable, so a JSON null or a missing field deserializes to null instead of
/// a revision number.
/// </summary>
public sealed record OrganizationResponsibilityUpdateDto(
    [property: JsonPropertyName("memberId")] Guid MemberId,
    [property: JsonPropertyName("expectedRevision")] long? ExpectedRevision);

public static class OrganizationRoleCatalog
{
    /// <summary>
    /// The collection expression runs once during static initialization. Target-typed new builds
    /// each OrganizationRoleDto, and every getter call returns that same six-entry list. All
    /// entries pass "City" as the third argument and false as the fifth.
    /// </summary>
    public static IReadOnlyList<OrganizationRoleDto> CityRoles { get; } =
    [
        new("city_fire_chief", "Stadtbrandmeister", "City", "Leadership", false),
        new("city_youth_fire_officer", "Stadtjugendfeuerwehrwart", "City", "Youth", false),
        new("city_radio_officer", "Stadtfunkwart", "City", "Radio", false),
        new("city_breathing_apparatus_officer", "Stadtatemschutzwart", "City", "BreathingApparatus", false),
        new("city_press_officer", "Stadtpressesprecher", "City", "PublicRelations", false),
        new("city_training_officer", "Stadtausbildungsleiter", "City", "Training", false)
    ];
}
