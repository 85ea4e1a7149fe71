using System.Net;

namespace FireDB.Client.Api;

/// <summary>
/// Thrown when a FireBuddy media API call is rejected with
/// 401 Unauthorized or 403 Forbidden, signalling that the device
/// credential is no longer accepted by the platform.
/// </summary>
public sealed class FireBuddyDeviceCredentialRejectedException : Exception
{
    /// <summary>
    /// The rejected status code, either Unauthorized or Forbidden.
    /// </summary>
    public HttpStatusCode StatusCode { get; }

    /// <summary>
    /// The raw response text, which is empty for rejected downloads.
    /// </summary>
    public string ResponseBody { get; }

    public FireBuddyDeviceCredentialRejectedException(HttpStatusCode statusCode, string responseBody)
        : base($"The FireBuddy device credential was rejected with status code {(int)statusCode} ({statusCode}).")
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }
}
