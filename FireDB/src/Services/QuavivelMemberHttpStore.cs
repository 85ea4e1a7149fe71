/*
 * Wraps an HttpClient that reads, creates, updates and deletes QUAVIVEL member records under the
 * relative path "mitglied-quavivel", so the client needs a BaseAddress. Every JSON body is read
 * and written with one shared JsonSerializerOptions. Single-record reads and deletes treat 404 as
 * an absent record: the read returns null and the delete returns false. Other failed statuses in
 * those methods, and in create and update, go through CreateHttpException. The summary list is the
 * exception: it lets GetFromJsonAsync throw its own error.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models;
using FireDB.Serialization;

namespace FireDB.Services;

/// <summary>
/// HTTP-Datenzugriff für QUAVIVEL-Mitglieder (<c>mitglied-quavivel</c>).
/// </summary>
public sealed class QuavivelMemberHttpStore
{
    private readonly HttpClient _http;
    private readonly JsonSerializerOptions _json;

    public QuavivelMemberHttpStore(HttpClient http, JsonSerializerOptions? json = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // A null argument falls back to the shared JsonDefaults.Options instance, so callers that
        // pass nothing share one configuration.
        _json = json ?? JsonDefaults.Options;
    }

    public async Task<IReadOnlyList<QuavivelMemberSummaryDto>> GetSummariesAsync(CancellationToken cancellationToken = default)
    {
        // GetFromJsonAsync throws its own HttpRequestException on a non-success status, not the
        // message built by CreateHttpException. A JSON null body becomes an empty list.
        var res = await _http.GetFromJsonAsync<List<QuavivelMemberSummaryDto>>("mitglied-quavivel/summary", _json, cancellationToken);
        return res ?? [];
    }

    public async Task<QuavivelMemberReadDto?> GetByIdAsync(string mitgliedId)
    {
        // Blank ids are rejected before any request, because an empty id would turn the path into
        // the collection path "mitglied-quavivel/".
        if (string.IsNullOrWhiteSpace(mitgliedId))
            throw new ArgumentException("Mitglied-ID darf nicht leer sein.", nameof(mitgliedId));

        // EscapeDataString keeps the id inside one path segment; for example, the id "a/b" becomes
        // "mitglied-quavivel/a%2Fb".
        var uri = $"mitglied-quavivel/{Uri.EscapeDataString(mitgliedId)}";
        var resp = await _http.GetAsync(uri);
        // 404 is checked before the general success test, so a missing member yields null instead
        // of an exception.
        if (resp.StatusCode == HttpStatusCode.NotFound)
            return null;
        if (!resp.IsSuccessStatusCode)
            throw await CreateHttpException("GET", uri, resp);

        // The return type is nullable, so a body that deserializes to null is passed through
        // unchanged.
        return await resp.Content.ReadFromJsonAsync<QuavivelMemberReadDto>(_json);
    }

    public async Task<QuavivelMemberReadDto> CreateAsync(QuavivelMemberUpsertDto dto)
    {
        const string uri = "mitglied-quavivel";
        var resp = await _http.PostAsJsonAsync(uri, dto, _json);
        if (!resp.IsSuccessStatusCode)
            throw await CreateHttpException("POST", uri, resp);

        var result = await resp.Content.ReadFromJsonAsync<QuavivelMemberReadDto>(_json);
        // Unlike GetByIdAsync, a null result here is turned into an exception, so callers always
        // get a record back.
        return result
               ?? throw new HttpRequestException("Leere Antwort vom Server beim Anlegen eines QUAVIVEL-Mitglieds.");
    }

    public async Task<QuavivelMemberReadDto> UpdateAsync(string mitgliedId, QuavivelMemberUpsertDto dto)
    {
        if (string.IsNullOrWhiteSpace(mitgliedId))
            throw new ArgumentException("Mitglied-ID darf nicht leer sein.", nameof(mitgliedId));

        var uri = $"mitglied-quavivel/{Uri.EscapeDataString(mitgliedId)}";
        var resp = await _http.PutAsJsonAsync(uri, dto, _json);
        if (!resp.IsSuccessStatusCode)
            throw await CreateHttpException("PUT", uri, resp);

        var result = await resp.Content.ReadFromJsonAsync<QuavivelMemberReadDto>(_json);
        return result
               ?? throw new HttpRequestException("Leere Antwort vom Server beim Speichern eines QUAVIVEL-Mitglieds.");
    }

    public async Task<bool> DeleteAsync(string mitgliedId)
    {
        if (string.IsNullOrWhiteSpace(mitgliedId))
            throw new ArgumentException("Mitglied-ID darf nicht leer sein.", nameof(mitgliedId));

        var uri = $"mitglied-quavivel/{Uri.EscapeDataString(mitgliedId)}";
        var resp = await _http.DeleteAsync(uri);
        // Returning false on 404 lets callers tell an already-absent member apart from a failed
        // delete, which throws.
        if (resp.StatusCode == HttpStatusCode.NotFound)
            return false;
        if (!resp.IsSuccessStatusCode)
            throw await CreateHttpException("DELETE", uri, resp);

        return true;
    }

    private static async Task<HttpRequestException> CreateHttpException(
        string verb,
        string uri,
        System.Net.Http.HttpResponseMessage resp)
    {
        // On 403 the body is never read, and the caller gets a fixed message about role access
        // instead of server details.
        if (resp.StatusCode == HttpStatusCode.Forbidden)
        {
            return new HttpRequestException(
                "Für diese Mitgliedsdaten besitzt Ihre Rolle keinen organisatorischen oder fachlichen Zugriff.");
        }

        var detail = string.Empty;
        // If reading the body fails, the failure is swallowed and detail stays empty, so the
        // status code still reaches the caller.
        try
        {
            detail = await resp.Content.ReadAsStringAsync();
        }
        catch
        {
            // ignore
        }

        // Example: "PUT mitglied-quavivel/42 -> 409 Conflict | Body: …"; the Body part is left off when
        // the body is blank.
        return new HttpRequestException(
            $"{verb} {uri} -> {(int)resp.StatusCode} {resp.ReasonPhrase}{(string.IsNullOrWhiteSpace(detail) ? "" : $" | Body: {detail}")}");
    }
}
