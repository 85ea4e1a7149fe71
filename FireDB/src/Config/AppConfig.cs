/*
 * Resolves the API base URL and the workstation id in the same order for each: the value in
 * SessionState, then an environment variable, then a fallback. The setters check their input and
 * write only to SessionState, so a value set at runtime wins over the environment. GetApiBaseUri
 * and GetMediaPortalUri both build on GetApiBaseUrl.
 */
using System;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FireDB.Config;

public static class AppConfig
{
  public const string DefaultApiBaseUrl = "https://api.platform.example:8000";

  public static string GetApiBaseUrl()
  {
    var sessionValue = SessionState.ApiBaseUrl;
    if (!string.IsNullOrWhiteSpace(sessionValue))
      return sessionValue;

    var environmentValue = Environment.GetEnvironmentVariable("FIREDB_API_BASEURL");
    if (!string.IsNullOrWhiteSpace(environmentValue))
      return environmentValue;

    // A public base URL that the resolver cannot handle is skipped, and the constant default is
    // returned instead.
    var publicBaseUrl = Environment.GetEnvironmentVariable("FIREDB_PUBLIC_BASE_URL");
    if (!string.IsNullOrWhiteSpace(publicBaseUrl) &&
        FireDB.Shared.Configuration.PlatformEndpointResolver.TryResolve(publicBaseUrl, out var resolved))
    {
      return resolved.ApiBaseUri.ToString();
    }

    return DefaultApiBaseUrl;
  }

  public static Uri GetApiBaseUri()
  {
    var url = (GetApiBaseUrl() ?? string.Empty).Trim();
    // A relative path resolved against a base drops the base's last segment unless the base ends
    // in '/': against /v1 the path x gives /x, against /v1/ it gives /v1/x.
    if (!url.EndsWith("/")) url += "/";
    // A fallback value that is not an absolute URI makes this constructor throw
    // UriFormatException.
    return new Uri(url);
  }

  public static Uri? GetMediaPortalUri()
  {
    var configuredPortalUrl = Environment.GetEnvironmentVariable("FIREDB_PUBLIC_BASE_URL")?.Trim();
    if (!string.IsNullOrWhiteSpace(configuredPortalUrl) &&
        FireDB.Shared.Configuration.PlatformEndpointResolver.TryResolve(configuredPortalUrl, out var configuredEndpoints))
    {
      return configuredEndpoints.MediaPortalUri;
    }

    // Fallback: the API base is cut down to scheme and host. Port = -1 selects the scheme's
    // default port and the path is dropped, so a base with port 8000 and path /api/ is tried as
    // the host root.
    var apiBase = GetApiBaseUri();
    var hostUri = new UriBuilder(apiBase.Scheme, apiBase.Host)
    {
      Port = -1
    };
    if (FireDB.Shared.Configuration.PlatformEndpointResolver.TryResolve(hostUri.Uri.ToString(), out var hostEndpoints))
    {
      return hostEndpoints.MediaPortalUri;
    }

    return null;
  }

  public static void SetApiBaseUrl(string url)
  {
    url = (url ?? string.Empty).Trim();
    if (!Uri.TryCreate(url, UriKind.Absolute, out _))
      throw new ArgumentException("ApiBaseUrl ist ungültig. Beispiel: http://host:8000 oder https://api.example.com/");
    SessionState.ApiBaseUrl = url;
  }

  // ---- WorkstationId ----
  public static string GetWorkstationId()
  {
    var sessionValue = SessionState.WorkstationId;
    if (!string.IsNullOrWhiteSpace(sessionValue))
      return sessionValue;

    var environmentValue = Environment.GetEnvironmentVariable("FIREDB_WORKSTATION_ID");
    if (!string.IsNullOrWhiteSpace(environmentValue))
      return environmentValue;

    return Environment.MachineName;
  }

  public static void SetWorkstationId(string id)
  {
    id = (id ?? string.Empty).Trim();
    if (!IsValidWorkstationId(id))
      throw new ArgumentException("WorkstationId ungültig. Erlaubt: A–Z, a–z, 0–9, '-' und '_', Länge 3–32.");
    SessionState.WorkstationId = id;
  }

  /// <summary>
  /// Allows letters, digits, '-' and '_', 3 to 32 characters long: 'WS-01' passes and 'ab' is too
  /// short. Null is tested as empty and fails.
  /// </summary>
  private static readonly Regex _wsIdRegex = new(@"^[A-Za-z0-9\-_]{3,32}$", RegexOptions.Compiled);
  public static bool IsValidWorkstationId(string? id) => _wsIdRegex.IsMatch(id ?? "");
}
