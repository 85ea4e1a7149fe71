/*
 * Client for the REST resource at schutz/helm. Each data-store call becomes one HTTP request on
 * the injected HttpClient, and bodies are converted with the shared JsonSerializerOptions. Single
 * reads turn a 404 into null and deletes turn a 404 into false. Every other failed status ends in
 * an HttpRequestException. Ids are percent-escaped into one path segment, and assignment goes
 * through a private PATCH helper that sends a single field.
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
    public class SchutzHelmStore : IDataStoreStringId<
        SchutzHelmReadDto, SchutzHelmCreateDto, SchutzHelmUpdateDto>
    {
        private readonly HttpClient _api;
        private readonly System.Text.Json.JsonSerializerOptions _json;


        /// <summary>
        /// This is a relative path, so the HttpClient needs a BaseAddress for it to resolve
        /// against; the error messages put a slash in front of it.
        /// </summary>
        private const string BasePath = "schutz/helm";

        public SchutzHelmStore(HttpClient api, System.Text.Json.JsonSerializerOptions json)
        {
            _api = api;
            _json = json;
        }

        public async Task<IEnumerable<SchutzHelmReadDto>> GetAllAsync()
        {
            var resp = await _api.GetAsync(BasePath);
            // The status is checked by hand instead of with EnsureSuccessStatusCode so the message
            // names the route, the numeric status and the reason phrase.
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"GET /{BasePath} failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");

            var items = await resp.Content.ReadFromJsonAsync<IEnumerable<SchutzHelmReadDto>>(_json);
            // A JSON null body gives an empty sequence, never null.
            return items ?? Enumerable.Empty<SchutzHelmReadDto>();
        }

        public async Task<SchutzHelmReadDto?> GetByIdAsync(string id)
        {
            // Escaping keeps an id such as "a/b" as "a%2Fb", a single path segment, so it cannot
            // reach a deeper route.
            var url = $"{BasePath}/{Uri.EscapeDataString(id)}";
            // GetFromJsonAsync throws on any non-success status. Only 404 is caught and turned
            // into null, so a 401 or 500 still reaches the caller.
            try
            {
                return await _api.GetFromJsonAsync<SchutzHelmReadDto>(url, _json);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        // Interface shims
        public Task<SchutzHelmReadDto?> GetAsync(string id) => GetByIdAsync(id);

        /// <summary>
        /// Any casing of "helm" is posted as given, and any other value, null included, is
        /// replaced. The replacement is written into the caller's dto.
        /// </summary>
        public async Task<SchutzHelmReadDto> CreateAsync(SchutzHelmCreateDto dto)
        {
            // ensure discriminator
            if (!string.Equals(dto.kleidung_typ, "helm", StringComparison.OrdinalIgnoreCase))
                dto.kleidung_typ = "helm";

            var resp = await _api.PostAsJsonAsync(BasePath, dto, _json);
            if (!resp.IsSuccessStatusCode)
            {
                // The response text is copied into the exception so server-side error details
                // reach the caller.
                var body = await resp.Content.ReadAsStringAsync();
                throw new HttpRequestException($"POST /{BasePath} failed: {(int)resp.StatusCode} {resp.ReasonPhrase}\n{body}");
            }

            return await resp.Content.ReadFromJsonAsync<SchutzHelmReadDto>(_json);
        }

        public async Task<SchutzHelmReadDto> UpdateAsync(string id, SchutzHelmUpdateDto dto)
        {
            var url = $"{BasePath}/{Uri.EscapeDataString(id)}";
            var resp = await _api.PutAsJsonAsync(url, dto, _json);
            // Any non-success status, 404 for an unknown id included, throws here; there is no
            // null result as in GetByIdAsync.
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<SchutzHelmReadDto>(_json);
        }

        private async Task<SchutzHelmReadDto> PatchAsync(string id, object patchDoc)
        {
            var url = $"{BasePath}/{Uri.EscapeDataString(id)}";
            // The PATCH request is built by hand, with the body serialized under the same options
            // as every other call.
            var req = new HttpRequestMessage(HttpMethod.Patch, url)
            {
                Content = JsonContent.Create(patchDoc, options: _json)
            };
            var resp = await _api.SendAsync(req);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<SchutzHelmReadDto>(_json);
        }

        /// <summary>
        /// Only zugewiesen_zu is sent, whereas UpdateAsync sends a whole update DTO.
        /// </summary>
        public Task<SchutzHelmReadDto> AssignAsync(string id, string? zugewiesenZu)
            => PatchAsync(id, new { zugewiesen_zu = zugewiesenZu });

        public async Task<bool> DeleteAsync(string id)
        {
            // Every delete carries soft_if_referenced=false in the query string.
            var url = $"{BasePath}/{Uri.EscapeDataString(id)}?soft_if_referenced=false";
            var resp = await _api.DeleteAsync(url);
            // A missing record gives false, any other failure throws, and a success gives true.
            if (resp.StatusCode == HttpStatusCode.NotFound) return false;
            resp.EnsureSuccessStatusCode();
            return true;
        }


    }

}
