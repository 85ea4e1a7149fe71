/*
 * Gives create, read, update, delete and assignment access to dienstgrad items over the
 * uniform/dienstgrad routes of the injected HttpClient, serializing with the shared
 * JsonSerializerOptions. Reads return null or an empty sequence when nothing is there, DeleteAsync
 * reports a missing item as false, and other non-success statuses surface as HttpRequestException.
 * Assignment is a PATCH that sends only the zugewiesen_zu field.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models.AusruestungModels;

namespace FireDB.Services
{
    public class UniformDienstgradStore : IDataStoreStringId<UniformDienstgradReadDto, UniformDienstgradCreateDto, UniformDienstgradUpdateDto>
    {
        private readonly HttpClient _api;
        private readonly JsonSerializerOptions _json;
        /// <summary>
        /// Only GetAllAsync and CreateAsync use this constant; the per-item paths spell the same
        /// prefix out, so a route change has to edit both.
        /// </summary>
        private const string BasePath = "uniform/dienstgrad";

        public UniformDienstgradStore(HttpClient api, JsonSerializerOptions json)
            => (_api, _json) = (api, json);

        public async Task<IEnumerable<UniformDienstgradReadDto>> GetAllAsync()
        {
            var res = await _api.GetAsync(BasePath);
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"GET {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}");

            var data = await res.Content.ReadFromJsonAsync<IEnumerable<UniformDienstgradReadDto>>(_json);
            // A JSON null body is turned into an empty sequence.
            return data ?? Enumerable.Empty<UniformDienstgradReadDto>();
        }

        public async Task<UniformDienstgradReadDto?> GetByIdAsync(string id)
        {
            // Escaping keeps an id with a slash in one path segment, e.g. "A/1" becomes
            // uniform/dienstgrad/A%2F1.
            var path = $"uniform/dienstgrad/{Uri.EscapeDataString(id)}";
            try
            {
                // GetFromJsonAsync throws on any non-success status; only 404 is mapped to null
                // here, every other status still throws.
                return await _api.GetFromJsonAsync<UniformDienstgradReadDto>(path, _json);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        public Task<UniformDienstgradReadDto?> GetAsync(string id) => GetByIdAsync(id);

        public async Task<UniformDienstgradReadDto> CreateAsync(UniformDienstgradCreateDto dto)
        {
            // The type is forced onto the caller's dto before posting; the check ignores case, so
            // "Dienstgrad" is kept as sent while null or "hemd" is replaced by "dienstgrad".
            if (!string.Equals(dto.uniformkleidung_typ, "dienstgrad", StringComparison.OrdinalIgnoreCase))
                dto.uniformkleidung_typ = "dienstgrad";

            var res = await _api.PostAsJsonAsync(BasePath, dto, _json);
            if (!res.IsSuccessStatusCode)
            {
                var body = await res.Content.ReadAsStringAsync();
                throw new HttpRequestException($"POST {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");
            }

            return (await res.Content.ReadFromJsonAsync<UniformDienstgradReadDto>(_json))!;
        }

        public async Task<UniformDienstgradReadDto> UpdateAsync(string id, UniformDienstgradUpdateDto dto)
        {
            var path = $"uniform/dienstgrad/{Uri.EscapeDataString(id)}";
            var res = await _api.PutAsJsonAsync(path, dto, _json);
            // Unlike CreateAsync, this throws without including the response body.
            res.EnsureSuccessStatusCode();
            return (await res.Content.ReadFromJsonAsync<UniformDienstgradReadDto>(_json))!;
        }

        private async Task<UniformDienstgradReadDto> PatchAsync(string id, object patchDoc)
        {
            var path = $"uniform/dienstgrad/{Uri.EscapeDataString(id)}";
            var req = new HttpRequestMessage(HttpMethod.Patch, path) { Content = JsonContent.Create(patchDoc, options: _json) };
            var res = await _api.SendAsync(req);
            res.EnsureSuccessStatusCode();
            return (await res.Content.ReadFromJsonAsync<UniformDienstgradReadDto>(_json))!;
        }

        public Task<UniformDienstgradReadDto> AssignAsync(string id, string? zugewiesenZu)
            => PatchAsync(id, new { zugewiesen_zu = zugewiesenZu });

        public async Task<bool> DeleteAsync(string id)
        {
            // soft_if_referenced=false is always passed; a 404 yields false, success yields true
            // and any other status throws.
            var path = $"uniform/dienstgrad/{Uri.EscapeDataString(id)}?soft_if_referenced=false";
            var res = await _api.DeleteAsync(path);
            if (res.StatusCode == HttpStatusCode.NotFound) return false;
            res.EnsureSuccessStatusCode();
            return true;
        }
    }
}
