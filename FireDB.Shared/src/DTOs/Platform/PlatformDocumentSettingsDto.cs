/*
 * Groups the platform settings for exported documents: whether organization and print logos are
 * used, the organization name and footer text, and which contact fields are shown.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// Each bool is an independent flag, and the record itself enforces no relation between the two
/// logo flags.
/// </summary>
public sealed record PlatformDocumentSettingsDto(
    [property: JsonPropertyName("useOrganizationLogoInExports")] bool UseOrganizationLogoInExports,
    [property: JsonPropertyName("usePrintLogoInExports")] bool UsePrintLogoInExports,
    [property: JsonPropertyName("documentOrganizationName")] string DocumentOrganizationName,
    [property: JsonPropertyName("organizationFooterText")] string OrganizationFooterText,
    [property: JsonPropertyName("showAddress")] bool ShowAddress,
    [property: JsonPropertyName("showPhone")] bool ShowPhone,
    [property: JsonPropertyName("showEmail")] bool ShowEmail,
    [property: JsonPropertyName("showWebsite")] bool ShowWebsite);
