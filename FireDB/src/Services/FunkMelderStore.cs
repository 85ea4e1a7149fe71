/*
 * Implements the string-id data store for FunkMelder records over a named "Api" HttpClient. Each
 * response goes to ApiErrorHelper.EnsureSuccessWithMessageAsync before its body is read. Ids are
 * inserted into URLs without escaping. Every operation makes a single request.
 */
using FireDB.Helpers;
using FireDB.Models;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace FireDB.Services
{
    public class FunkMelderStore : IDataStoreStringId<FunkMelderReadDto, FunkMelderCreateDto, FunkMelderUpdateDto>
    {
        private readonly IHttpClientFactory _httpFactory;
        public FunkMelderStore(IHttpClientFactory httpFactory) => _httpFactory = httpFactory;
        /// <summary>
        /// Every access creates a new client from the factory under the name "Api".
        /// </summary>
        private HttpClient Api => _httpFactory.CreateClient("Api");

        public async Task<IEnumerable<FunkMelderReadDto>> GetAllAsync()
        {
            var resp = await Api.GetAsync("funkmelder");
            // The response is checked before its body is read, so error content is not
            // deserialized as DTOs.
            await ApiErrorHelper.EnsureSuccessWithMessageAsync(resp);
            var result = await resp.Content.ReadFromJsonAsync<IEnumerable<FunkMelderReadDto>>();
            // A JSON null body becomes an empty sequence.
            return result ?? Enumerable.Empty<FunkMelderReadDto>();
        }

        public async Task<FunkMelderReadDto> GetByIdAsync(string id)
        {
            var resp = await Api.GetAsync($"funkmelder/{id}");
            await ApiErrorHelper.EnsureSuccessWithMessageAsync(resp);
            return await resp.Content.ReadFromJsonAsync<FunkMelderReadDto>();
        }

        /// <summary>
        /// This alias behaves exactly like GetByIdAsync.
        /// </summary>
        public Task<FunkMelderReadDto> GetAsync(string id) => GetByIdAsync(id);

        public async Task<FunkMelderReadDto> CreateAsync(FunkMelderCreateDto dto)
        {
            var resp = await Api.PostAsJsonAsync("funkmelder", dto);
            await ApiErrorHelper.EnsureSuccessWithMessageAsync(resp);
            return await resp.Content.ReadFromJsonAsync<FunkMelderReadDto>();
        }

        public async Task<FunkMelderReadDto> UpdateAsync(string id, FunkMelderUpdateDto dto)
        {
            var resp = await Api.PutAsJsonAsync($"funkmelder/{id}", dto);
            await ApiErrorHelper.EnsureSuccessWithMessageAsync(resp);
            return await resp.Content.ReadFromJsonAsync<FunkMelderReadDto>();
        }

        public async Task<bool> DeleteAsync(string id)
        {
            var resp = await Api.DeleteAsync($"funkmelder/{id}");
            await ApiErrorHelper.EnsureSuccessWithMessageAsync(resp);
            // This returns true only when the helper returns without throwing.
            return true;
        }
    }
}
