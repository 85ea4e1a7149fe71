/*
 * HTTP header names. The custom ones carry the X- prefix, and HTTP compares header names
 * case-insensitively.
 */
namespace FireDB.Shared.Constants;

public static class HeaderNames
{
    public const string Authorization = "Authorization";
    public const string ClientId = "X-Client-Id";
    public const string DeviceId = "X-Device-Id";
    public const string CorrelationId = "X-Correlation-Id";
    public const string AppVersion = "X-App-Version";
    public const string Platform = "X-Platform";
    public const string Build = "X-Build";
}
