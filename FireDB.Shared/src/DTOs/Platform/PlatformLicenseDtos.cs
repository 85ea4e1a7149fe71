using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// Current installation-level commercial license status and enforcement mode.
/// </summary>
public sealed record PlatformLicenseStatusDto(
    [property: JsonPropertyName("installationId")] string InstallationId,
    [property: JsonPropertyName("enforcementMode")] string EnforcementMode,
    [property: JsonPropertyName("minimumEnforcementMode")] string MinimumEnforcementMode,
    [property: JsonPropertyName("licenseConfigured")] bool LicenseConfigured,
    [property: JsonPropertyName("validationStatus")] string ValidationStatus,
    [property: JsonPropertyName("signatureValid")] bool SignatureValid,
    [property: JsonPropertyName("licenseId")] string? LicenseId,
    [property: JsonPropertyName("licenseReference")] string? LicenseReference,
    [property: JsonPropertyName("customerId")] string? CustomerId,
    [property: JsonPropertyName("customerName")] string? CustomerName,
    [property: JsonPropertyName("licenseType")] string? LicenseType,
    [property: JsonPropertyName("validFromUtc")] DateTimeOffset? ValidFromUtc,
    [property: JsonPropertyName("validUntilUtc")] DateTimeOffset? ValidUntilUtc,
    [property: JsonPropertyName("features")] IReadOnlyList<string> Features,
    [property: JsonPropertyName("maxUsers")] int? MaxUsers,
    [property: JsonPropertyName("maxVehicles")] int? MaxVehicles,
    [property: JsonPropertyName("withinGracePeriod")] bool WithinGracePeriod,
    [property: JsonPropertyName("licenseFormatVersion")] int? LicenseFormatVersion,
    [property: JsonPropertyName("keyId")] string? KeyId,
    [property: JsonPropertyName("documentSha256")] string? DocumentSha256,
    [property: JsonPropertyName("lastValidatedAtUtc")] DateTimeOffset? LastValidatedAtUtc,
    [property: JsonPropertyName("settingsRevision")] long SettingsRevision,
    [property: JsonPropertyName("message")] string Message);

/// <summary>
/// Admin command for installing a signed license document.
/// </summary>
public sealed record PlatformLicenseInstallRequest(
    [property: JsonPropertyName("licenseDocument")] string LicenseDocument);

/// <summary>
/// Admin command for changing the license enforcement mode.
/// </summary>
public sealed record PlatformLicenseEnforcementUpdate(
    [property: JsonPropertyName("enforcementMode")] string EnforcementMode,
    [property: JsonPropertyName("expectedRevision")] long ExpectedRevision);
