/*
 * Client for the REST resource at schutz/hose, mapping list, single read, create, replace, assign
 * and delete onto GET, POST, PUT, PATCH and DELETE requests through the injected HttpClient and
 * JsonSerializerOptions. Lookups and deletes treat 404 as "not there" (null or false). Every other
 * non-success status throws HttpRequestException. Each id is percent-escaped before it is placed
 * in the path.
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
    public class SchutzHoseStore : IDataStoreStringId<
        SchutzHoseReadDto, SchutzHoseCreateDto, SchutzHoseUpdateDto>
    {
        private readonly HttpClient _api;
        private readonly System.Text.Json.JsonSerializerOptions _json;


        /// <summary>
        /// Relative to the HttpClient's BaseAddress and shared by every request in the class.
        /// </summary>
        private const string BasePath = "schutz/hose";

        public SchutzHoseStore(HttpClient api, System.Text.Json.JsonSerializerOptions json)
        {
            _api = api;
            _json = json;
        }

        public async Task<IEnumerable<SchutzHoseReadDto>> GetAllAsync()
        {
            var resp = await _api.GetAsync(BasePath);
            // Throws with the route, status code and reason phrase in the message.
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"GET /{BasePath} failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");

            var items = await resp.Content.ReadFromJsonAsync<IEnumerable<SchutzHoseReadDto>>(_json);
            // A JSON null body is returned as an empty sequence.
            return items ?? Enumerable.Empty<SchutzHoseReadDto>();
        }

        public async Task<SchutzHoseReadDto?> GetByIdAsync(string id)
        {
            // Escaping turns characters such as '/' or '?' in the id into percent codes, so the id
            // stays one path segment.
            var url = $"{BasePath}/{Uri.EscapeDataString(id)}";
            try
            {
                return await _api.GetFromJsonAsync<SchutzHoseReadDto>(url, _json);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        // Interface shims
        public Task<SchutzHoseReadDto?> GetAsync(string id) => GetByIdAsync(id);

        public async Task<SchutzHoseReadDto> CreateAsync(SchutzHoseCreateDto dto)
        {
            // A case-insensitive match such as "Hose" is left as it is; any other value, null
            // included, is overwritten in the caller's dto before posting.
            if (!string.Equals(dto.kleidung_typ, "hose", StringComparison.OrdinalIgnoreCase))
                dto.kleidung_typ = "hose";

            var resp = await _api.PostAsJsonAsync(BasePath, dto, _json);
            // Unlike the GET list, failures here throw the standard EnsureSuccessStatusCode
            // exception without the response body.
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<SchutzHoseReadDto>(_json);
        }

        public async Task<SchutzHoseReadDto> UpdateAsync(string id, SchutzHoseUpdateDto dto)
        {
            var url = $"{BasePath}/{Uri.EscapeDataString(id)}";
            var resp = await _api.PutAsJsonAsync(url, dto, _json);
            // A 404 for an unknown id throws too, since no status is singled out.
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<SchutzHoseReadDto>(_json);
        }

        private async Task<SchutzHoseReadDto> PatchAsync(string id, object patchDoc)
        {
            var url = $"{BasePath}/{Uri.EscapeDataString(id)}";
            // The PATCH message is assembled explicitly, with its JSON body serialized using
            // _json.
            var req = new HttpRequestMessage(HttpMethod.Patch, url)
            {
                Content = JsonContent.Create(patchDoc, options: _json)
            };
            var resp = await _api.SendAsync(req);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<SchutzHoseReadDto>(_json);
        }

        /// <summary>
        /// The patch body has the single property zugewiesen_zu.
        /// </summary>
        public Task<SchutzHoseReadDto> AssignAsync(string id, string? zugewiesenZu)
            => PatchAsync(id, new { zugewiesen_zu = zugewiesenZu });

        public async Task<bool> DeleteAsync(string id)
        {
            // soft_if_referenced=false is always appended as a query parameter.
            var url = $"{BasePath}/{Uri.EscapeDataString(id)}?soft_if_referenced=false";
            var resp = await _api.DeleteAsync(url);
            // 404 means nothing was deleted and yields false; other failures throw, and success
            // yields true.
            if (resp.StatusCode == HttpStatusCode.NotFound) return false;
            resp.EnsureSuccessStatusCode();
            return true;
        }


    }

}
