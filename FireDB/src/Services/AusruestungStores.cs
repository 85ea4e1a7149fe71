/*
 * Two thin clients for the equipment API over a shared HttpClient, one for the catalogue of makers
 * and models and one for the individual items. Each method builds a relative path from its class's
 * base path, sends one request and decodes the JSON answer with the injected serializer options.
 * The catalogue client turns every failure into an exception. The item client maps 404 to null on
 * reads and to false on deletes, and throws on any other failure.
 */
using FireDB.Models.AusruestungModels;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace FireDB.Services
{
    /// <summary>
    /// Catalogue of equipment makers and models under "ausruestung/katalog"; like
    /// SchutzKatalogStore every non-success status throws, 404 included.
    /// </summary>
    public class AusruestungKatalogStore
    {
        private const string BasePath = "ausruestung/katalog";
        private readonly HttpClient _api;
        private readonly JsonSerializerOptions _json;

        public AusruestungKatalogStore(HttpClient api, JsonSerializerOptions json) => (_api, _json) = (api, json);

        public async Task<IReadOnlyList<AusruestungKatalogReadDto>> GetAllAsync()
        {
            var resp = await _api.GetAsync(BasePath);
            resp.EnsureSuccessStatusCode();
            // A body that decodes to JSON null yields an empty array, so callers can enumerate the
            // result without a null check.
            return await resp.Content.ReadFromJsonAsync<IReadOnlyList<AusruestungKatalogReadDto>>(_json) ?? Array.Empty<AusruestungKatalogReadDto>();
        }

        public async Task<IEnumerable<string>> GetHerstellerAsync()
        {
            var resp = await _api.GetAsync(BasePath + "/hersteller");
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<IEnumerable<string>>(_json) ?? Array.Empty<string>();
        }

        public async Task<IEnumerable<string>> GetModelleAsync(string hersteller)
        {
            // A null maker is sent as an empty value, giving "modelle?hersteller=". Escaping keeps
            // a maker such as "A&B" as one value ("A%26B"), so it does not split the query.
            var resp = await _api.GetAsync($"{BasePath}/modelle?hersteller={Uri.EscapeDataString(hersteller ?? string.Empty)}");
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<IEnumerable<string>>(_json) ?? Array.Empty<string>();
        }

        public async Task<AusruestungKatalogReadDto> CreateAsync(AusruestungKatalogCreateDto dto)
        {
            var resp = await _api.PostAsJsonAsync(BasePath, dto, _json);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<AusruestungKatalogReadDto>(_json);
        }

        public async Task<AusruestungKatalogReadDto> UpdateAsync(int katalogId, AusruestungKatalogCreateDto dto)
        {
            var resp = await _api.PutAsJsonAsync($"{BasePath}/{katalogId}", dto, _json);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<AusruestungKatalogReadDto>(_json);
        }

        public async Task DeleteAsync(int katalogId)
        {
            var resp = await _api.DeleteAsync($"{BasePath}/{katalogId}");
            // Nothing is read from the body, because completing without an exception is the only
            // result.
            resp.EnsureSuccessStatusCode();
        }
    }

    /// <summary>
    /// Equipment items under "ausruestung", keyed by string id; the same not-found handling as the
    /// clothing stores (null on get, false on delete, other failures throw).
    /// </summary>
    public class AusruestungStore : IDataStoreStringId<AusruestungReadDto, AusruestungCreateDto, AusruestungUpdateDto>
    {
        private const string BasePath = "ausruestung";
        private readonly HttpClient _api;
        private readonly JsonSerializerOptions _json;

        public AusruestungStore(HttpClient api, JsonSerializerOptions json) => (_api, _json) = (api, json);

        public async Task<IEnumerable<AusruestungReadDto>> GetAllAsync()
        {
            var res = await _api.GetAsync(BasePath);
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"GET {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}");
            // The failure message names the route and status, e.g. "GET ausruestung failed: 500
            // Internal Server Error", but not the response body.
            return await res.Content.ReadFromJsonAsync<IEnumerable<AusruestungReadDto>>(_json) ?? Enumerable.Empty<AusruestungReadDto>();
        }

        public async Task<AusruestungReadDto?> GetByIdAsync(string id)
        {
            // GetFromJsonAsync throws HttpRequestException with StatusCode set on a failed answer.
            // The filter turns only 404 into null, so other statuses and network errors (which
            // carry no status) still propagate. Escaping turns a "/" inside the id into %2F, so
            // the id stays one path segment.
            try { return await _api.GetFromJsonAsync<AusruestungReadDto>($"{BasePath}/{Uri.EscapeDataString(id)}", _json); }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { return null; }
        }

        public async Task<AusruestungReadDto> CreateAsync(AusruestungCreateDto dto)
        {
            var res = await _api.PostAsJsonAsync(BasePath, dto, _json);
            if (!res.IsSuccessStatusCode)
            {
                // The server's body is appended after a line break, so validation text reaches the
                // caller.
                var body = await res.Content.ReadAsStringAsync();
                throw new HttpRequestException($"POST {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");
            }
            return await res.Content.ReadFromJsonAsync<AusruestungReadDto>(_json);
        }

        public async Task<AusruestungReadDto> UpdateAsync(string id, AusruestungUpdateDto dto)
        {
            var res = await _api.PutAsJsonAsync($"{BasePath}/{Uri.EscapeDataString(id)}", dto, _json);
            // Unlike CreateAsync, this throws the plain EnsureSuccessStatusCode exception, which
            // carries the status but not the body.
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<AusruestungReadDto>(_json);
        }

        public async Task<bool> DeleteAsync(string id)
        {
            // The soft_if_referenced flag is always sent as false, and callers cannot change it.
            var res = await _api.DeleteAsync($"{BasePath}/{Uri.EscapeDataString(id)}?soft_if_referenced=false");
            // 404 is tested before EnsureSuccessStatusCode, so a missing item gives false instead
            // of an exception.
            if (res.StatusCode == HttpStatusCode.NotFound) return false;
            res.EnsureSuccessStatusCode();
            return true;
        }
    }
}
