using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// The organisation's general data and its responsible person, as the settings page edits them.
/// </summary>
public sealed record PlatformGeneralSettingsDto(
    [property: JsonPropertyName("organizationDisplayName")] string? OrganizationDisplayName,
    [property: JsonPropertyName("organizationShortName")] string? OrganizationShortName,
    [property: JsonPropertyName("municipalityName")] string? MunicipalityName,
    [property: JsonPropertyName("organizationType")] string? OrganizationType,
    [property: JsonPropertyName("fireDepartmentName")] string? FireDepartmentName,
    [property: JsonPropertyName("localUnitName")] string? LocalUnitName,
    [property: JsonPropertyName("street")] string? Street,
    [property: JsonPropertyName("houseNumber")] string? HouseNumber,
    [property: JsonPropertyName("postalCode")] string? PostalCode,
    [property: JsonPropertyName("city")] string? City,
    [property: JsonPropertyName("phone")] string? Phone,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("website")] string? Website,
    [property: JsonPropertyName("responsiblePersonName")] string? ResponsiblePersonName,
    [property: JsonPropertyName("responsiblePersonEmail")] string? ResponsiblePersonEmail,
    [property: JsonPropertyName("responsiblePersonPhone")] string? ResponsiblePersonPhone,
    [property: JsonPropertyName("responsiblePersonRole")] string? ResponsiblePersonRole);
