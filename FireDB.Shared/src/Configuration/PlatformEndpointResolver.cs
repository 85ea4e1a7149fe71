/*
 * Turns one configured address into the public, API and media-portal base URIs. It throws
 * ArgumentException for anything but an absolute HTTP(S) address with a host and no query,
 * fragment or user info. TryResolve turns that exception into false.
 */
namespace FireDB.Shared.Configuration;

public sealed record PlatformEndpoints(
    Uri PublicBaseUri,
    Uri ApiBaseUri,
    Uri MediaPortalUri);

public static class PlatformEndpointResolver
{
    public static PlatformEndpoints Resolve(string? publicBaseUrl)
    {
        if (!Uri.TryCreate(publicBaseUrl?.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            string.IsNullOrWhiteSpace(uri.Host) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) ||
            !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new ArgumentException(
                "Die Plattformadresse muss eine absolute HTTP(S)-Adresse ohne Query oder Fragment sein.",
                nameof(publicBaseUrl));
        }

        var normalized = new Uri(uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/");
        return new PlatformEndpoints(
            PublicBaseUri: normalized,
            ApiBaseUri: normalized,
            MediaPortalUri: new Uri(normalized, "media/"));
    }

    public static bool TryResolve(string? value, out PlatformEndpoints endpoints)
    {
        try
        {
            endpoints = Resolve(value ?? string.Empty);
            return true;
        }
        catch (ArgumentException)
        {
            // On failure endpoints is null; null! only silences the nullable warning.
            endpoints = null!;
            return false;
        }
    }
}
