/*
 * Client for the schutz/katalog resource. It lists entries, the hersteller names, and the modelle
 * for one hersteller, and it creates, replaces and deletes entries identified by an integer id.
 * Each method sends one request on the injected HttpClient and reads JSON with the shared options.
 * Every non-success status, 404 included, throws through EnsureSuccessStatusCode.
 */
using FireDB.Models.SchutzkleidungModels;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace FireDB.Services
{
    public class SchutzKatalogStore
    {
        private readonly HttpClient _api;
        private readonly System.Text.Json.JsonSerializerOptions _json;


        public SchutzKatalogStore(HttpClient api, System.Text.Json.JsonSerializerOptions json)
        {
            _api = api;
            _json = json;
        }

        public async Task<IReadOnlyList<SchutzKatalogReadDto>> GetAllAsync()
        {
            var resp = await _api.GetAsync("schutz/katalog");
            resp.EnsureSuccessStatusCode();
            var items = await resp.Content.ReadFromJsonAsync<IReadOnlyList<SchutzKatalogReadDto>>(_json);
            // A JSON null body gives an empty array.
            return items ?? System.Array.Empty<SchutzKatalogReadDto>();
        }

        public async Task<IEnumerable<string>> GetHerstellerAsync()
        {
            var resp = await _api.GetAsync("schutz/katalog/hersteller");
            resp.EnsureSuccessStatusCode();
            var items = await resp.Content.ReadFromJsonAsync<IEnumerable<string>>(_json);
            // A null body becomes an empty array of names.
            return items ?? System.Array.Empty<string>();
        }

        public async Task<IEnumerable<string>> GetModelleAsync(string hersteller)
        {
            // A null hersteller is sent as an empty value ("hersteller="). Escaping keeps
            // characters such as '&' or spaces inside the query value.
            var url = $"schutz/katalog/modelle?hersteller={System.Uri.EscapeDataString(hersteller ?? string.Empty)}";
            var resp = await _api.GetAsync(url);
            resp.EnsureSuccessStatusCode();
            var items = await resp.Content.ReadFromJsonAsync<IEnumerable<string>>(_json);
            return items ?? System.Array.Empty<string>();
        }

        public async Task<SchutzKatalogReadDto> CreateAsync(SchutzKatalogCreateDto dto)
        {
            var resp = await _api.PostAsJsonAsync("schutz/katalog", dto, _json);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<SchutzKatalogReadDto>(_json);
        }

        /// <summary>
        /// Replaces an entry with PUT, using the create DTO as the body. The numeric id needs no
        /// escaping in the path.
        /// </summary>
        public async Task<SchutzKatalogReadDto> UpdateAsync(int katalogId, SchutzKatalogCreateDto dto)
        {
            var resp = await _api.PutAsJsonAsync($"schutz/katalog/{katalogId}", dto, _json);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<SchutzKatalogReadDto>(_json);
        }

        /// <summary>
        /// Returns no value; success completes normally and any failure status throws.
        /// </summary>
        public async Task DeleteAsync(int katalogId)
        {
            var resp = await _api.DeleteAsync($"schutz/katalog/{katalogId}");
            resp.EnsureSuccessStatusCode();
        }
    }
}
