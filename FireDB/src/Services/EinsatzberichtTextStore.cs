/*
 * Typed client for incident report texts that implements the shared string-id store interface. A
 * failed single read returns null. Writes go through EnsureSuccessAsync, whose exception joins the
 * status, the request line and the raw response body and also keeps the status code.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Config;
using FireDB.Models;

namespace FireDB.Services
{
    /// <summary>
    /// The report texts of incidents (one per incident number), the text half of
    /// EinsatzberichtStore; a missing text reads as null and deletes as false.
    /// </summary>
    public class EinsatzberichtTextStore : IDataStoreStringId<
        EinsatzberichtTextReadDto,
        EinsatzberichtTextCreateDto,
        EinsatzberichtTextUpdateDto>
    {
        private readonly HttpClient _http;
        private readonly JsonSerializerOptions _json;
        private const string BasePath = "einsatzberichttext";

        public EinsatzberichtTextStore(HttpClient http, JsonSerializerOptions json)
        {
            _http = http;
            _json = json;
            // Only a client without a base address gets the configured API root, so a base address
            // set by the caller is kept. The relative BasePath needs one of the two.
            if (_http.BaseAddress == null)
                _http.BaseAddress = AppConfig.GetApiBaseUri();
        }

        public async Task<IEnumerable<EinsatzberichtTextReadDto>> GetAllAsync()
        {
            var resp = await _http.GetAsync(BasePath);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<List<EinsatzberichtTextReadDto>>(_json)
                ?? new List<EinsatzberichtTextReadDto>();
        }

        public async Task<EinsatzberichtTextReadDto> GetByIdAsync(string id)
        {
            var resp = await _http.GetAsync($"{BasePath}/{Uri.EscapeDataString(id)}");
            // Any non-success status yields null, not only 404, so a server error reads the same
            // as a missing text.
            if (!resp.IsSuccessStatusCode)
                return null;
            return await resp.Content.ReadFromJsonAsync<EinsatzberichtTextReadDto>(_json);
        }

        public async Task<EinsatzberichtTextReadDto> CreateAsync(EinsatzberichtTextCreateDto item)
        {
            var resp = await _http.PostAsJsonAsync(BasePath, item, _json);
            await EnsureSuccessAsync(resp, "POST " + BasePath);
            return await resp.Content.ReadFromJsonAsync<EinsatzberichtTextReadDto>(_json);
        }

        public async Task<EinsatzberichtTextReadDto> UpdateAsync(string id, EinsatzberichtTextUpdateDto item)
        {
            var resp = await _http.PutAsJsonAsync($"{BasePath}/{Uri.EscapeDataString(id)}", item, _json);
            await EnsureSuccessAsync(resp, $"PUT {BasePath}/{id}");
            return await resp.Content.ReadFromJsonAsync<EinsatzberichtTextReadDto>(_json);
        }

        public async Task<bool> DeleteAsync(string id)
        {
            var resp = await _http.DeleteAsync($"{BasePath}/{Uri.EscapeDataString(id)}");
            // 404 is checked first and gives false; every other failure throws through
            // EnsureSuccessAsync.
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return false;
            await EnsureSuccessAsync(resp, $"DELETE {BasePath}/{id}");
            return true;
        }

        private static async Task EnsureSuccessAsync(HttpResponseMessage resp, string request)
        {
            if (resp.IsSuccessStatusCode) return;
            var raw = await resp.Content.ReadAsStringAsync();
            // The status code is handed to the exception, so callers can filter on StatusCode. The
            // request line holds the id unescaped, e.g. "HTTP 409 (Conflict)\nPUT
            // einsatzberichttext/E-12\n\nResponse:\n..." for id "E-12".
            throw new HttpRequestException(
                $"HTTP {(int)resp.StatusCode} ({resp.ReasonPhrase})\n{request}\n\nResponse:\n{raw}", null, resp.StatusCode);
        }
    }
}
