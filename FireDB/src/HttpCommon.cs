/*
 * Gives the rest of the app one way to reach the server: a named HTTP client resolved on every
 * use, shared web-style JSON options, and an image source that downloads its bytes only when the
 * image asks for them.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;
using FireDB.Helpers;
using Microsoft.Maui.Controls;

namespace FireDB;

internal static class HttpCommon
{
    /// <summary>
    /// Each access asks the factory for a new client named "Api", so callers get a fresh instance
    /// on every read.
    /// </summary>
    public static HttpClient Http => ServiceHelper.GetRequiredService<IHttpClientFactory>().CreateClient("Api");

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString
    };

    /// <summary>
    /// Streams an image from a protected server endpoint with bearer token.
    /// </summary>
    public static ImageSource AuthenticatedImage(string relativeUri)
    {
        return new StreamImageSource
        {
            Stream = async (cancellationToken) =>
            {
                try
                {
                    using var response = await Http.GetAsync(relativeUri, cancellationToken);
                    if (!response.IsSuccessStatusCode)
                        return Stream.Null;

                    // Buffering the whole body lets the using dispose the response while the image
                    // still reads from memory; a failed status or cancellation yields an empty
                    // stream instead.
                    return new MemoryStream(await response.Content.ReadAsByteArrayAsync(cancellationToken), writable: false);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return Stream.Null;
                }
            }
        };
    }
}
