/*
 * Records describing organization units and roles, each property pinned by JsonPropertyName to a
 * fixed camelCase JSON name, so System.Text.Json keeps those names whatever naming policy its
 * options set.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

public sealed record OrganizationUnitDto(
    [property: JsonPropertyName("organizationUnitId")] int OrganizationUnitId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("unitType")] string UnitType);

/// <summary>
/// Unlike the unit's int id, a role is identified by a string RoleId.
/// </summary>
public sealed record OrganizationRoleDto(
    [property: JsonPropertyName("roleId")] string RoleId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("organizationalLevel")] string OrganizationalLevel,
    [property: JsonPropertyName("domain")] string Domain,
    [property: JsonPropertyName("permissionsImplemented")] bool PermissionsImplemented);
