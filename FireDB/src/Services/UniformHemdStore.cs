/*
 * Handles hemd items through the uniform/hemd routes of the injected HttpClient: listing, fetching
 * by escaped string id, creating, replacing, assigning and deleting, all serialized with the
 * shared JsonSerializerOptions. Not-found reads give null, not-found deletes give false, and any
 * other failed status throws HttpRequestException. Assignment is a PATCH that carries only
 * zugewiesen_zu.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models.AusruestungModels;

namespace FireDB.Services
{
    public class UniformHemdStore : IDataStoreStringId<UniformHemdReadDto, UniformHemdCreateDto, UniformHemdUpdateDto>
    {
        private readonly HttpClient _api;
        private readonly JsonSerializerOptions _json;
        /// <summary>
        /// The item routes below write this prefix out again, so changing it alone does not move
        /// GetByIdAsync, UpdateAsync, PatchAsync or DeleteAsync.
        /// </summary>
        private const string BasePath = "uniform/hemd";

        public UniformHemdStore(HttpClient api, JsonSerializerOptions json)
            => (_api, _json) = (api, json);

        public async Task<IEnumerable<UniformHemdReadDto>> GetAllAsync()
        {
            var res = await _api.GetAsync(BasePath);
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"GET {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}");

            var data = await res.Content.ReadFromJsonAsync<IEnumerable<UniformHemdReadDto>>(_json);
            // A JSON null response body yields an empty sequence.
            return data ?? Enumerable.Empty<UniformHemdReadDto>();
        }

        public async Task<UniformHemdReadDto?> GetByIdAsync(string id)
        {
            // Uri.EscapeDataString keeps the id inside one segment, so "H/2" becomes
            // uniform/hemd/H%2F2.
            var path = $"uniform/hemd/{Uri.EscapeDataString(id)}";
            try
            {
                // Non-success statuses throw here; the filter below turns only 404 into null.
                return await _api.GetFromJsonAsync<UniformHemdReadDto>(path, _json);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        public Task<UniformHemdReadDto?> GetAsync(string id) => GetByIdAsync(id);

        public async Task<UniformHemdReadDto> CreateAsync(UniformHemdCreateDto dto)
        {
            // The dto passed in is mutated: unless its type already equals "hemd" ignoring case,
            // it is set to "hemd", so null or "dienstgrad" both end up as "hemd".
            if (!string.Equals(dto.uniformkleidung_typ, "hemd", StringComparison.OrdinalIgnoreCase))
                dto.uniformkleidung_typ = "hemd";

            var res = await _api.PostAsJsonAsync(BasePath, dto, _json);
            if (!res.IsSuccessStatusCode)
            {
                var body = await res.Content.ReadAsStringAsync();
                throw new HttpRequestException($"POST {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");
            }

            return (await res.Content.ReadFromJsonAsync<UniformHemdReadDto>(_json))!;
        }

        public async Task<UniformHemdReadDto> UpdateAsync(string id, UniformHemdUpdateDto dto)
        {
            var path = $"uniform/hemd/{Uri.EscapeDataString(id)}";
            var res = await _api.PutAsJsonAsync(path, dto, _json);
            // This throws HttpRequestException without reading the body, unlike the error path in
            // CreateAsync.
            res.EnsureSuccessStatusCode();
            return (await res.Content.ReadFromJsonAsync<UniformHemdReadDto>(_json))!;
        }

        private async Task<UniformHemdReadDto> PatchAsync(string id, object patchDoc)
        {
            var path = $"uniform/hemd/{Uri.EscapeDataString(id)}";
            var req = new HttpRequestMessage(HttpMethod.Patch, path) { Content = JsonContent.Create(patchDoc, options: _json) };
            var res = await _api.SendAsync(req);
            res.EnsureSuccessStatusCode();
            return (await res.Content.ReadFromJsonAsync<UniformHemdReadDto>(_json))!;
        }

        public Task<UniformHemdReadDto> AssignAsync(string id, string? zugewiesenZu)
            => PatchAsync(id, new { zugewiesen_zu = zugewiesenZu });

        public async Task<bool> DeleteAsync(string id)
        {
            // The query always asks for soft_if_referenced=false; a 404 returns false, success
            // returns true and other statuses throw.
            var path = $"uniform/hemd/{Uri.EscapeDataString(id)}?soft_if_referenced=false";
            var res = await _api.DeleteAsync(path);
            if (res.StatusCode == HttpStatusCode.NotFound) return false;
            res.EnsureSuccessStatusCode();
            return true;
        }
    }
}
