/*
 * Implements the string-id data store for Beladung items over a named "Api" HttpClient. Every id
 * is passed through Uri.EscapeDataString before it goes into a URL. Any non-2xx response throws
 * through EnsureSuccessStatusCode, so methods returning bool only ever return true. Beyond CRUD,
 * it lists the items of one fahrzeug, moves an item to a pool, and moves it to another fahrzeug.
 */
using FireDB.Helpers;
using FireDB.Models;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace FireDB.Services
{
    public class BeladungStore : IDataStoreStringId<BeladungItemReadDto, BeladungItemCreateDto, BeladungItemUpdateDto>
    {
        private readonly IHttpClientFactory _httpFactory;
        public BeladungStore(IHttpClientFactory httpFactory) => _httpFactory = httpFactory;
        /// <summary>
        /// Each access creates a client from the factory, so every call below uses a fresh
        /// HttpClient configured under the name "Api".
        /// </summary>
        private HttpClient Api => _httpFactory.CreateClient("Api");

        public async Task<IEnumerable<BeladungItemReadDto>> GetAllAsync()
        {
            var resp = await Api.GetAsync("beladung/items");
            resp.EnsureSuccessStatusCode();
            var result = await resp.Content.ReadFromJsonAsync<IEnumerable<BeladungItemReadDto>>();
            // A JSON null body becomes an empty sequence.
            return result ?? Enumerable.Empty<BeladungItemReadDto>();
        }

        /// <summary>
        /// Escaping keeps an id like "a/b" in one path segment as "a%2Fb". GetFromJsonAsync throws
        /// on a non-success status.
        /// </summary>
        public Task<BeladungItemReadDto> GetByIdAsync(string id) =>
            Api.GetFromJsonAsync<BeladungItemReadDto>($"beladung/items/{Uri.EscapeDataString(id)}");

        public async Task<BeladungItemReadDto> CreateAsync(BeladungItemCreateDto dto)
        {
            var resp = await Api.PostAsJsonAsync("beladung/items", dto);
            resp.EnsureSuccessStatusCode();
            // This returns the item as the server sends it back after creation.
            return await resp.Content.ReadFromJsonAsync<BeladungItemReadDto>();
        }

        public async Task<BeladungItemReadDto> UpdateAsync(string id, BeladungItemUpdateDto dto)
        {
            var resp = await Api.PutAsJsonAsync($"beladung/items/{Uri.EscapeDataString(id)}", dto);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<BeladungItemReadDto>();
        }

        public async Task<bool> DeleteAsync(string id)
        {
            var resp = await Api.DeleteAsync($"beladung/items/{Uri.EscapeDataString(id)}");
            resp.EnsureSuccessStatusCode();
            // Failure never yields false, because EnsureSuccessStatusCode has already thrown.
            return true;
        }

        // ------- Speziell für Fahrzeugansicht -------
        public async Task<IEnumerable<BeladungItemReadDto>> GetByFahrzeugAsync(string fahrzeugId)
        {
            // This uses the same endpoint as GetAllAsync, filtered by a fahrzeug_id query
            // parameter.
            var resp = await Api.GetAsync($"beladung/items?fahrzeug_id={Uri.EscapeDataString(fahrzeugId)}");
            resp.EnsureSuccessStatusCode();
            var result = await resp.Content.ReadFromJsonAsync<IEnumerable<BeladungItemReadDto>>();
            return result ?? Enumerable.Empty<BeladungItemReadDto>();
        }

        public async Task<bool> MoveToPoolAsync(string beladungId, string poolId)
        {
            // The pool id travels in the query string, and the POST has no body.
            var resp = await Api.PostAsync($"beladung/items/{Uri.EscapeDataString(beladungId)}/move_to_pool?pool_id={Uri.EscapeDataString(poolId)}", null);
            resp.EnsureSuccessStatusCode();
            return true;
        }

        public async Task<bool> MoveAsync(string beladungId, string zielFahrzeugId)
        {
            // The anonymous object is serialized as {"ziel_fahrzeug_id": ...} in the request body.
            var resp = await Api.PostAsJsonAsync($"beladung/items/{Uri.EscapeDataString(beladungId)}/move", new { ziel_fahrzeug_id = zielFahrzeugId });
            resp.EnsureSuccessStatusCode();
            return true;
        }
    }
}
