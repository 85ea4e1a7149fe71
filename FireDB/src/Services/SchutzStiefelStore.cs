/*
 * Client for the REST resource at schutz/stiefel, translating data-store calls into GET, POST,
 * PUT, PATCH and DELETE requests on the injected HttpClient, with JSON handled by the shared
 * serializer options. Single reads return null and deletes return false on 404. Every other
 * non-success status surfaces as HttpRequestException. Ids are percent-escaped into one path
 * segment, and assignment sends only the assignment field through a private PATCH helper.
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
    public class SchutzStiefelStore : IDataStoreStringId<
        SchutzStiefelReadDto, SchutzStiefelCreateDto, SchutzStiefelUpdateDto>
    {
        private readonly HttpClient _api;
        private readonly System.Text.Json.JsonSerializerOptions _json;


        /// <summary>
        /// Relative path; the HttpClient must carry a BaseAddress for it to resolve.
        /// </summary>
        private const string BasePath = "schutz/stiefel";

        public SchutzStiefelStore(HttpClient api, System.Text.Json.JsonSerializerOptions json)
        {
            _api = api;
            _json = json;
        }

        public async Task<IEnumerable<SchutzStiefelReadDto>> GetAllAsync()
        {
            var resp = await _api.GetAsync(BasePath);
            // A failed status throws with the route, status code and reason phrase in the message.
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"GET /{BasePath} failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");

            var items = await resp.Content.ReadFromJsonAsync<IEnumerable<SchutzStiefelReadDto>>(_json);
            // A null JSON body comes back as an empty sequence.
            return items ?? Enumerable.Empty<SchutzStiefelReadDto>();
        }

        public async Task<SchutzStiefelReadDto?> GetByIdAsync(string id)
        {
            // Escaping an id such as "a/b" to "a%2Fb" keeps it inside a single path segment.
            var url = $"{BasePath}/{Uri.EscapeDataString(id)}";
            try
            {
                return await _api.GetFromJsonAsync<SchutzStiefelReadDto>(url, _json);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        // Interface shims
        public Task<SchutzStiefelReadDto?> GetAsync(string id) => GetByIdAsync(id);

        public async Task<SchutzStiefelReadDto> CreateAsync(SchutzStiefelCreateDto dto)
        {
            // "Stiefel" in any casing is kept as sent; any other value, null included, is
            // overwritten on the caller's dto before the POST.
            if (!string.Equals(dto.kleidung_typ, "stiefel", StringComparison.OrdinalIgnoreCase))
                dto.kleidung_typ = "stiefel";

            var resp = await _api.PostAsJsonAsync(BasePath, dto, _json);
            // Any non-success status throws here before the response is read.
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<SchutzStiefelReadDto>(_json);
        }

        public async Task<SchutzStiefelReadDto> UpdateAsync(string id, SchutzStiefelUpdateDto dto)
        {
            var url = $"{BasePath}/{Uri.EscapeDataString(id)}";
            var resp = await _api.PutAsJsonAsync(url, dto, _json);
            // An unknown id throws as well, because 404 gets no special treatment.
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<SchutzStiefelReadDto>(_json);
        }

        private async Task<SchutzStiefelReadDto> PatchAsync(string id, object patchDoc)
        {
            var url = $"{BasePath}/{Uri.EscapeDataString(id)}";
            // The PATCH message is built explicitly, with the body serialized under _json.
            var req = new HttpRequestMessage(HttpMethod.Patch, url)
            {
                Content = JsonContent.Create(patchDoc, options: _json)
            };
            var resp = await _api.SendAsync(req);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<SchutzStiefelReadDto>(_json);
        }

        /// <summary>
        /// The patch body carries only zugewiesen_zu.
        /// </summary>
        public Task<SchutzStiefelReadDto> AssignAsync(string id, string? zugewiesenZu)
            => PatchAsync(id, new { zugewiesen_zu = zugewiesenZu });


        public async Task<bool> DeleteAsync(string id)
        {
            // Each delete sends soft_if_referenced=false as a query parameter.
            var url = $"{BasePath}/{Uri.EscapeDataString(id)}?soft_if_referenced=false";
            var resp = await _api.DeleteAsync(url);
            // 404 yields false, other failures throw, and success yields true.
            if (resp.StatusCode == HttpStatusCode.NotFound) return false;
            resp.EnsureSuccessStatusCode();
            return true;
        }


    }
}
