/*
 * Carries the status code and raw body of a failed API call; without a message it builds one, e.g.
 * 404 yields "...status code 404 (NotFound)."
 */
using System.Net;

namespace FireDB.Client.Http;

public sealed class ApiException : Exception
{
    public ApiException(
        HttpStatusCode statusCode,
        string? responseBody = null,
        string? message = null,
        Exception? innerException = null)
        : base(
            message ?? $"The FireDB API returned status code {(int)statusCode} ({statusCode}).",
            innerException)
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }

    public HttpStatusCode StatusCode { get; }

    public string? ResponseBody { get; }
}
