/*
 * Immutable record bundling product, version, installation, organization, settings and license
 * details, each bound to an explicit camelCase JSON property name.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// Settings revision is a long and schema version an int, so incoming JSON numbers must fit those
/// ranges.
/// </summary>
public sealed record PlatformSupportInformationDto(
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("desktopVersion")] string DesktopVersion,
    [property: JsonPropertyName("serverVersion")] string ServerVersion,
    [property: JsonPropertyName("installationId")] string InstallationId,
    [property: JsonPropertyName("publicBaseUrl")] string PublicBaseUrl,
    [property: JsonPropertyName("organizationName")] string OrganizationName,
    [property: JsonPropertyName("settingsRevision")] long SettingsRevision,
    [property: JsonPropertyName("settingsSchemaVersion")] int SettingsSchemaVersion,
    [property: JsonPropertyName("licenseStatus")] string LicenseStatus);
