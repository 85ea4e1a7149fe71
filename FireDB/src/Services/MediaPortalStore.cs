/*
 * Read-only client for the press and photo report database. It searches publications, loads one
 * publication, and downloads a media preview as raw bytes. Every request goes through
 * EnsureSuccessAsync, which turns a failing status into an HttpRequestException containing the
 * status code and the response body. The only exceptions are an absent media id or a 404 preview,
 * which both yield null.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models;

namespace FireDB.Services;

/// <summary>
/// Zugriff auf die Pressemeldungs-/Fotoberichts-Datenbank ueber <c>/api/v1</c>.
/// </summary>
public sealed class MediaPortalStore
{
    private const string BasePath = "api/v1/media-portal";

    private readonly HttpClient _api;
    private readonly JsonSerializerOptions _json;

    public MediaPortalStore(HttpClient api, JsonSerializerOptions json)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        // Null options fall back to the web defaults (camelCase names, case-insensitive matching),
        // so deserialisation still works without configuration.
        _json = json ?? new JsonSerializerOptions(JsonSerializerDefaults.Web);
    }

    public async Task<IReadOnlyList<MediaPortalPublicationDto>> SearchAsync(string? query, CancellationToken cancellationToken = default)
    {
        // Results are capped at 250 by the server query. A blank query omits "q" entirely, and
        // otherwise the query is trimmed and URL-escaped.
        var path = $"{BasePath}/publications?limit=250";
        if (!string.IsNullOrWhiteSpace(query))
            path += $"&q={Uri.EscapeDataString(query.Trim())}";

        // The response is disposed at the end of the method, so the content must be fully read
        // before returning.
        using var response = await _api.GetAsync(path, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<MediaPortalPublicationDto>>(_json, cancellationToken)
               ?? new List<MediaPortalPublicationDto>();
    }

    public async Task<MediaPortalPublicationDto> GetAsync(string publicationId, CancellationToken cancellationToken = default)
    {
        using var response = await _api.GetAsync($"{BasePath}/publications/{Uri.EscapeDataString(publicationId)}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A "null" body is treated as an error rather than returned, so callers always get a
        // publication or an exception.
        return await response.Content.ReadFromJsonAsync<MediaPortalPublicationDto>(_json, cancellationToken)
               ?? throw new InvalidOperationException("Der Pressebericht enthielt keine Daten.");
    }

    public async Task<byte[]?> GetPreviewAsync(string? mediaId, CancellationToken cancellationToken = default)
    {
        // A missing media id returns null without any request being made, just as a 404 from the
        // server does below.
        if (string.IsNullOrWhiteSpace(mediaId))
            return null;

        using var response = await _api.GetAsync($"{BasePath}/media/{Uri.EscapeDataString(mediaId)}/preview", cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;

        // The server's body is appended verbatim to the message, so the exception shows the
        // server's own explanation.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        throw new HttpRequestException(
            $"Presseberichte konnten nicht geladen werden: HTTP {(int)response.StatusCode}. {body}");
    }
}
