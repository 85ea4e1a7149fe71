/*
 * Client for the REST resource at schutz/jacke. Each method issues one HTTP request on the
 * injected HttpClient and reads or writes JSON with the shared serializer options. A 404 is turned
 * into null on single reads and false on deletes, and all other failed statuses throw
 * HttpRequestException. Create forces the type value, update replaces the record via PUT, and
 * assignment patches one field through a private helper.
 */
using FireDB.Models.SchutzkleidungModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace FireDB.Services
{
    public class SchutzJackeStore : IDataStoreStringId<
        SchutzJackeReadDto, SchutzJackeCreateDto, SchutzJackeUpdateDto>
    {
        private readonly HttpClient _api;
        private readonly System.Text.Json.JsonSerializerOptions _json;


        /// <summary>
        /// A relative path, resolved against the HttpClient's BaseAddress for every call here.
        /// </summary>
        private const string BasePath = "schutz/jacke";

        public SchutzJackeStore(HttpClient api, System.Text.Json.JsonSerializerOptions json)
        {
            _api = api;
            _json = json;
        }

        public async Task<IEnumerable<SchutzJackeReadDto>> GetAllAsync()
        {
            var resp = await _api.GetAsync(BasePath);
            // On failure the exception message carries the route, the numeric status and the
            // reason phrase.
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"GET /{BasePath} failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");

            var items = await resp.Content.ReadFromJsonAsync<IEnumerable<SchutzJackeReadDto>>(_json);
            // A null body deserializes to null, which is replaced by an empty sequence.
            return items ?? Enumerable.Empty<SchutzJackeReadDto>();
        }

        public async Task<SchutzJackeReadDto?> GetByIdAsync(string id)
        {
            // Percent-escaping keeps an id such as "x y/z" as one path segment ("x%20y%2Fz").
            var url = $"{BasePath}/{Uri.EscapeDataString(id)}";
            try
            {
                return await _api.GetFromJsonAsync<SchutzJackeReadDto>(url, _json);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        // Interface shims
        public Task<SchutzJackeReadDto?> GetAsync(string id) => GetByIdAsync(id);

        public async Task<SchutzJackeReadDto> CreateAsync(SchutzJackeCreateDto dto)
        {
            // "JACKE" or "Jacke" passes unchanged; anything else, null included, becomes "jacke".
            // This mutates the dto the caller passed in.
            if (!string.Equals(dto.kleidung_typ, "jacke", StringComparison.OrdinalIgnoreCase))
                dto.kleidung_typ = "jacke";

            var resp = await _api.PostAsJsonAsync(BasePath, dto, _json);
            // Any non-success status throws before the body is read.
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<SchutzJackeReadDto>(_json);
        }

        public async Task<SchutzJackeReadDto> UpdateAsync(string id, SchutzJackeUpdateDto dto)
        {
            var url = $"{BasePath}/{Uri.EscapeDataString(id)}";
            var resp = await _api.PutAsJsonAsync(url, dto, _json);
            // No special case for 404, so an unknown id throws.
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<SchutzJackeReadDto>(_json);
        }

        private async Task<SchutzJackeReadDto> PatchAsync(string id, object patchDoc)
        {
            var url = $"{BasePath}/{Uri.EscapeDataString(id)}";
            // The PATCH request is constructed manually, and its body is serialized under _json
            // like all other requests.
            var req = new HttpRequestMessage(HttpMethod.Patch, url)
            {
                Content = JsonContent.Create(patchDoc, options: _json)
            };
            var resp = await _api.SendAsync(req);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<SchutzJackeReadDto>(_json);
        }
        /// <summary>
        /// Sends a patch body whose only property is zugewiesen_zu.
        /// </summary>
        public Task<SchutzJackeReadDto> AssignAsync(string id, string? zugewiesenZu)
            => PatchAsync(id, new { zugewiesen_zu = zugewiesenZu });

        public async Task<bool> DeleteAsync(string id)
        {
            // soft_if_referenced=false is appended to every delete request.
            var url = $"{BasePath}/{Uri.EscapeDataString(id)}?soft_if_referenced=false";
            var resp = await _api.DeleteAsync(url);
            // 404 gives false, other failures throw, and success gives true.
            if (resp.StatusCode == HttpStatusCode.NotFound) return false;
            resp.EnsureSuccessStatusCode();
            return true;
        }

  
    }

}
