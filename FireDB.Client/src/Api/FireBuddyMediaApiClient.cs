/*
 * Lists, uploads and downloads incident media through the FireBuddy mobile endpoints, each keyed
 * by an Einsatz number that is trimmed and escaped into the route. Every call first passes the
 * status to ThrowIfCredentialRejected, so 401 and 403 surface as
 * FireBuddyDeviceCredentialRejectedException. Other failures become the generic ApiException.
 * Routes are resolved through the injected IApiRequestUriResolver, and the client keeps no other
 * state.
 */
using System.Net;
using System.Net.Http.Headers;
using FireDB.Client.Http;
using FireDB.Client.Json;
using FireDB.Shared.DTOs.Media;

namespace FireDB.Client.Api;

public sealed class FireBuddyMediaApiClient
{
    private readonly HttpClient httpClient;
    private readonly IApiRequestUriResolver uriResolver;

    public FireBuddyMediaApiClient(HttpClient httpClient)
        : this(httpClient, new HttpClientBaseAddressUriResolver(httpClient))
    {
    }

    public FireBuddyMediaApiClient(HttpClient httpClient, IApiRequestUriResolver uriResolver)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.uriResolver = uriResolver ?? throw new ArgumentNullException(nameof(uriResolver));
    }

    public async Task<IReadOnlyList<FirstGlimpseMediaReadDto>> ListForEinsatzAsync(
        string einsatznummer,
        string? mediaType = null,
        CancellationToken cancellationToken = default)
    {
        // With mediaType " photo ", the route ends in "/media?media_type=photo". A null or blank
        // mediaType adds no query at all.
        var route = "/api/v1/mobile/firebuddy".TrimStart('/') + "/einsaetze/" +
                    Uri.EscapeDataString(einsatznummer.Trim()) + "/media";

        if (!string.IsNullOrWhiteSpace(mediaType))
        {
            route += "?media_type=" + Uri.EscapeDataString(mediaType.Trim());
        }

        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // This must run before the success check, or 401 and 403 would surface as a plain
        // ApiException.
        ThrowIfCredentialRejected(response.StatusCode, body);

        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, body);
        }

        return JsonDefaults.Deserialize<List<FirstGlimpseMediaReadDto>>(body) ?? new List<FirstGlimpseMediaReadDto>();
    }

    public async Task<FirstGlimpseMediaUploadResultDto> UploadAsync(
        string einsatznummer,
        FirstGlimpseMediaMetadataDto metadata,
        Stream fileStream,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(fileStream);

        // The request is a two-part multipart form: the metadata serialized as UTF-8 JSON, and the
        // raw file. Disposing this content also disposes its parts, and the StreamContent disposes
        // fileStream, so the caller's stream is unusable after this call.
        using var content = new MultipartFormDataContent();
        var metadataContent = new StringContent(
            JsonDefaults.Serialize(metadata),
            System.Text.Encoding.UTF8,
            "application/json");
        var fileContent = new StreamContent(fileStream);
        // The file part's media type comes from the metadata. An invalid value throws here, before
        // any request is sent.
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(metadata.ContentType);

        content.Add(metadataContent, "metadata");
        // "metadata" and "file" are the form field names. The file part also carries the
        // metadata's original filename.
        content.Add(fileContent, "file", metadata.OriginalFilename);

        var route = "/api/v1/mobile/firebuddy".TrimStart('/') + "/einsaetze/" +
                    Uri.EscapeDataString(einsatznummer.Trim()) + "/media";

        using var response = await httpClient.PostAsync(uriResolver.Resolve(route), content, cancellationToken)
            .ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        ThrowIfCredentialRejected(response.StatusCode, body);

        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, body);
        }

        return JsonDefaults.Deserialize<FirstGlimpseMediaUploadResultDto>(body)
               ?? throw new ApiException(response.StatusCode, body, "The FireBuddy media upload response was empty.");
    }

    public async Task<Stream> DownloadAsync(string einsatznummer, string mediaId, CancellationToken cancellationToken = default)
    {
        var route = "/api/v1/mobile/firebuddy".TrimStart('/') + "/einsaetze/" +
                    Uri.EscapeDataString(einsatznummer.Trim()) + "/media/" +
                    Uri.EscapeDataString(mediaId.Trim()) + "/download";

        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);

        // The body has not been read at this point, so a credential rejection here carries an
        // empty ResponseBody.
        ThrowIfCredentialRejected(response.StatusCode, string.Empty);

        if (!response.IsSuccessStatusCode)
        {
            // The body is read only on failure, to put the server's text into the exception.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new ApiException(response.StatusCode, body);
        }

        // The caller owns the returned stream and must dispose it.
        var memory = new MemoryStream();
        // The whole download is buffered in memory because the using declaration disposes the
        // response when this method returns. Memory use therefore grows with file size.
        await response.Content.CopyToAsync(memory, cancellationToken).ConfigureAwait(false);
        // The position is rewound so the caller reads from the first byte.
        memory.Position = 0;
        return memory;
    }

    /// <summary>
    /// Turns 401 and 403 into FireBuddyDeviceCredentialRejectedException. Every other status
    /// returns normally for the caller to check.
    /// </summary>
    private static void ThrowIfCredentialRejected(HttpStatusCode statusCode, string body)
    {
        // Both 401 and 403 mean the device credential is no longer accepted.
        if (statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new FireBuddyDeviceCredentialRejectedException(statusCode, body);
        }
    }
}
