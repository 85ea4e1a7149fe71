/*
 * Snake_case keys for three organization asset kinds: header, primary logo and print logo.
 */
namespace FireDB.Shared.DTOs.Platform;

public static class PlatformAssetTypes
{
    public const string OrganizationHeader = "organization_header";
    public const string OrganizationLogoPrimary = "organization_logo_primary";
    public const string OrganizationLogoPrint = "organization_logo_print";
}
