/*
 * Generic base for REST stores whose records have string ids. It maps GetAll, GetById, Create,
 * Update and Delete onto GET, POST and PUT under one resource path, and uses shared JSON options
 * for all bodies. Subclasses supply the resource name and may override BuildUri or any operation.
 * Failures throw HttpRequestException built by CreateHttpException with verb, URI, status and
 * server body. The exception is a 404, which GetById reports as default and Delete as false.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Serialization;

namespace FireDB.Services;

public abstract class HttpStoreStringIdBase<TRead, TCreate, TUpdate>
    : IDataStoreStringId<TRead, TCreate, TUpdate>
{
    protected readonly HttpClient _http;
    protected readonly string _resource;              // z. B. "items"
    protected readonly JsonSerializerOptions _json;

    protected HttpStoreStringIdBase(HttpClient http, string resource, JsonSerializerOptions? json = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        if (string.IsNullOrWhiteSpace(resource))
            throw new ArgumentException("Resource darf nicht leer sein.", nameof(resource));

        // Surrounding slashes are trimmed, so "/items/" and "items" give the same paths. Without
        // JSON options the shared JsonDefaults are used.
        _resource = resource.Trim('/');
        _json = json ?? JsonDefaults.Options;
    }

    /// <summary>
    /// The collection path keeps a trailing slash ("items/"). An id is escaped into one segment, so
    /// "a b" gives "items/a%20b".
    /// </summary>
    protected virtual string BuildUri(string? id = null)
        => id is null ? $"{_resource}/" : $"{_resource}/{Uri.EscapeDataString(id)}";

    #region IDataStoreStringId<TRead,TCreate,TUpdate>

    public virtual async Task<IEnumerable<TRead>> GetAllAsync()
    {
        // Unlike the other operations, a failed status here surfaces as the HttpRequestException
        // thrown by GetFromJsonAsync, without the body text.
        var list = await _http.GetFromJsonAsync<List<TRead>>(BuildUri(), _json);
        return list ?? new List<TRead>();
    }

    public virtual async Task<TRead?> GetByIdAsync(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("Id darf nicht leer sein.", nameof(id));

        var uri = BuildUri(id);
        var resp = await _http.GetAsync(uri);
        // Not found is an expected result and is returned as default, which is null for reference
        // types.
        if (resp.StatusCode == HttpStatusCode.NotFound)
            return default;

        if (!resp.IsSuccessStatusCode)
            throw await CreateHttpException("GET", uri, resp);

        return await resp.Content.ReadFromJsonAsync<TRead>(_json);
    }

    public virtual async Task<TRead> CreateAsync(TCreate dto)
    {
        if (dto is null) throw new ArgumentNullException(nameof(dto));
        var uri = BuildUri();
        var resp = await _http.PostAsJsonAsync(uri, dto, _json);

        if (!resp.IsSuccessStatusCode)
            throw await CreateHttpException("POST", uri, resp);

        // A body that deserializes to null is treated as an error, so callers always get a value.
        var created = await resp.Content.ReadFromJsonAsync<TRead>(_json);
        if (created is null)
            throw new HttpRequestException("Leere Antwort vom Server beim Anlegen.");

        return created;
    }

    public virtual async Task<TRead> UpdateAsync(string id, TUpdate dto)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("Id darf nicht leer sein.", nameof(id));
        if (dto is null)
            throw new ArgumentNullException(nameof(dto));

        var uri = BuildUri(id);
        var resp = await _http.PutAsJsonAsync(uri, dto, _json);

        if (!resp.IsSuccessStatusCode)
            throw await CreateHttpException("PUT", uri, resp);

        var updated = await resp.Content.ReadFromJsonAsync<TRead>(_json);
        if (updated is null)
            throw new HttpRequestException("Leere Antwort vom Server beim Aktualisieren.");

        return updated;
    }

    public virtual async Task<bool> DeleteAsync(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("Id darf nicht leer sein.", nameof(id));

        var uri = BuildUri(id);
        var resp = await _http.DeleteAsync(uri);

        // false means nothing existed at that id; any other failure throws.
        if (resp.StatusCode == HttpStatusCode.NotFound)
            return false;

        if (!resp.IsSuccessStatusCode)
            throw await CreateHttpException("DELETE", uri, resp);

        return true;
    }

    #endregion

    // Hilfsmethode für sprechende Fehlermeldungen (HTTP + evtl. Serverbody)
    protected static async Task<HttpRequestException> CreateHttpException(
        string verb, string uri, HttpResponseMessage resp)
    {
        string body = string.Empty;
        // Reading the body may itself fail; that failure is ignored so the status is still
        // reported.
        try { body = await resp.Content.ReadAsStringAsync(); } catch { /* ignore */ }

        return new HttpRequestException(
            $"{verb} {uri} -> {(int)resp.StatusCode} {resp.ReasonPhrase}" +
            (string.IsNullOrWhiteSpace(body) ? "" : $" | Body: {body}"));
    }
}
