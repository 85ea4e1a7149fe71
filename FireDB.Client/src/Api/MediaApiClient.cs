/*
 * Wraps the mobile media endpoints: a multipart upload of a file with JSON metadata, checking and
 * listing the media of an einsatznummer, and downloading one item into memory. Every route starts
 * from the "/api/v1/mobile/media" base, which ToRelativeRoute strips of its leading slash before
 * the uri resolver turns it into a request URI. Non-success responses throw ApiException carrying
 * the body text. The einsatznummer lookups trim their input and check it with EinsatzValidation
 * first, answering false or an empty list without a request when the check fails. Only
 * HasMediaForEinsatzAsync treats a 404 as an ordinary answer.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using FireDB.Client.Http;
using FireDB.Client.Json;
using FireDB.Shared.DTOs.Media;
using FireDB.Shared.Validation;

namespace FireDB.Client.Api;

public sealed class MediaApiClient
{
    private readonly HttpClient httpClient;
    private readonly IApiRequestUriResolver uriResolver;

    public MediaApiClient(HttpClient httpClient)
        : this(httpClient, new HttpClientBaseAddressUriResolver(httpClient))
    {
    }

    public MediaApiClient(HttpClient httpClient, IApiRequestUriResolver uriResolver)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.uriResolver = uriResolver ?? throw new ArgumentNullException(nameof(uriResolver));
    }

    public async Task<FirstGlimpseMediaUploadResultDto> UploadAsync(
        FirstGlimpseMediaMetadataDto metadata,
        Stream fileStream,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(fileStream);

        // Disposing the multipart content when the method ends also disposes its parts, and
        // StreamContent disposes fileStream with them, so the caller's stream is closed
        // afterwards.
        using var content = new MultipartFormDataContent();
        var metadataContent = new StringContent(JsonDefaults.Serialize(metadata), Encoding.UTF8, "application/json");
        var fileContent = new StreamContent(fileStream);
        // A malformed metadata.ContentType throws while the header is built, before any request is
        // sent.
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(metadata.ContentType);

        content.Add(metadataContent, "metadata");
        // The file part carries metadata.OriginalFilename as its filename in the form data.
        content.Add(fileContent, "file", metadata.OriginalFilename);

        var route = ToRelativeRoute("/api/v1/mobile/media");
        var requestUri = uriResolver.Resolve(route);
        using var response = await httpClient.PostAsync(requestUri, content, cancellationToken).ConfigureAwait(false);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, responseBody);
        }

        // A success status whose body deserializes to null is still turned into an ApiException.
        return JsonDefaults.Deserialize<FirstGlimpseMediaUploadResultDto>(responseBody)
               ?? throw new ApiException(response.StatusCode, responseBody, "The FireDB media upload response was empty.");
    }

    public async Task<bool> HasMediaForEinsatzAsync(string einsatznummer, CancellationToken cancellationToken = default)
    {
        // Null becomes an empty string and surrounding whitespace is dropped; the trimmed value is
        // both sent in the query and used for the comparison below.
        var validEinsatznummer = einsatznummer?.Trim() ?? string.Empty;
        if (!EinsatzValidation.IsValidEinsatznummer(validEinsatznummer))
        {
            return false;
        }

        var route = ToRelativeRoute("/api/v1/mobile/media") + $"?einsatznummer={Uri.EscapeDataString(validEinsatznummer)}";
        var requestUri = uriResolver.Resolve(route);
        using var response = await httpClient.GetAsync(requestUri, cancellationToken).ConfigureAwait(false);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // A 404 here means the einsatznummer has no media, so it answers false instead of
        // throwing.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, responseBody);
        }

        var items = JsonDefaults.Deserialize<List<FirstGlimpseMediaReadSummaryDto>>(responseBody) ?? [];
        // The returned list is filtered again by a case-insensitive comparison, so only items
        // whose Einsatznummer equals the requested one count and other returned items are ignored.
        return items.Any(item => string.Equals(item.Einsatznummer, validEinsatznummer, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<IReadOnlyList<FirstGlimpseMediaReadDto>> ListForEinsatzAsync(string einsatznummer, CancellationToken cancellationToken = default)
    {
        var validEinsatznummer = einsatznummer?.Trim() ?? string.Empty;
        if (!EinsatzValidation.IsValidEinsatznummer(validEinsatznummer))
        {
            return [];
        }

        var route = ToRelativeRoute("/api/v1/mobile/media") + $"?einsatznummer={Uri.EscapeDataString(validEinsatznummer)}";
        var requestUri = uriResolver.Resolve(route);
        using var response = await httpClient.GetAsync(requestUri, cancellationToken).ConfigureAwait(false);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // Unlike HasMediaForEinsatzAsync, a 404 throws here.
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, responseBody);
        }

        return JsonDefaults.Deserialize<List<FirstGlimpseMediaReadDto>>(responseBody) ?? [];
    }

    public async Task<Stream> DownloadAsync(string mediaId, CancellationToken cancellationToken = default)
    {
        // A blank id throws instead of returning empty, and a valid id is trimmed before escaping.
        if (string.IsNullOrWhiteSpace(mediaId))
        {
            throw new ArgumentException("Media id is required.", nameof(mediaId));
        }

        var route = ToRelativeRoute("/api/v1/mobile/media") + "/" + Uri.EscapeDataString(mediaId.Trim()) + "/download";
        var requestUri = uriResolver.Resolve(route);
        using var response = await httpClient.GetAsync(requestUri, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The body is only read on failure, to give the exception its error text.
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new ApiException(response.StatusCode, responseBody);
        }

        // The whole download is buffered into a MemoryStream so it stays readable after the using
        // disposes the response, and it is rewound to 0 so the caller reads from the start.
        var memory = new MemoryStream();
        await response.Content.CopyToAsync(memory, cancellationToken).ConfigureAwait(false);
        memory.Position = 0;
        return memory;
    }

    private static string ToRelativeRoute(string route)
    {
        // TrimStart removes every leading slash, so the resolver always gets a relative route.
        return route.TrimStart('/');
    }

    /// <summary>
    /// Used only by HasMediaForEinsatzAsync to read each listed item's MediaId and Einsatznummer
    /// from the list response.
    /// </summary>
    private sealed record FirstGlimpseMediaReadSummaryDto
    {
        public string? MediaId { get; init; }

        public string? Einsatznummer { get; init; }
    }
}
