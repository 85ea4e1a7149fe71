/*
 * Implements the string-id data store for respiratory masks against the "pamaske" endpoints. Every
 * access to Api asks the factory for the named "Api" client, so each call uses a fresh HttpClient.
 * Reads map a 404 to null, deletes map a 404 to false, and other failing statuses throw
 * HttpRequestException. No JsonSerializerOptions are passed, so the default web JSON settings of
 * System.Net.Http.Json apply.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models.AtemschutzModels;

namespace FireDB.Services
{
    public class PAMaskenStore : IDataStoreStringId<PAMaskenReadDto, PAMaskenCreateDto, PAMaskenUpdateDto>
    {
        private readonly IHttpClientFactory _httpFactory;
        private const string BasePath = "pamaske";

        public PAMaskenStore(IHttpClientFactory httpFactory)
        {
            _httpFactory = httpFactory;
        }

        /// <summary>
        /// A property rather than a field, so a new client is created by the factory on each use.
        /// </summary>
        private HttpClient Api => _httpFactory.CreateClient("Api");


        public async Task<IEnumerable<PAMaskenReadDto>> GetAllAsync()
        {
            // The collection path ends with a slash, while the item paths below do not.
            var resp = await Api.GetAsync("pamaske/");

            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"GET /{BasePath} failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");

            var list = await resp.Content.ReadFromJsonAsync<IEnumerable<PAMaskenReadDto>>();
            return list ?? Enumerable.Empty<PAMaskenReadDto>();
        }


        public async Task<PAMaskenReadDto?> GetByIdAsync(string id)
        {
            // FastAPI/uvicorn erwartet typischerweise KEIN Slash am Ende
            var rel = $"pamaske/{Uri.EscapeDataString(id)}";


            try
            {
                // GetFromJsonAsync throws HttpRequestException carrying the StatusCode. Only 404
                // is caught and mapped to null, and any other status still propagates.
                return await Api.GetFromJsonAsync<PAMaskenReadDto>(rel);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }
        }
        /// <summary>
        /// Alias of GetByIdAsync with identical behaviour.
        /// </summary>
        public async Task<PAMaskenReadDto?> GetAsync(string id)
        {
            return await GetByIdAsync(id);
        }


public async Task<PAMaskenReadDto?> CreateAsync(PAMaskenCreateDto dto)
{
    var resp = await Api.PostAsJsonAsync("pamaske/", dto);
    // Any non-2xx status throws here; on success the created mask is read back from the response
    // body.
    resp.EnsureSuccessStatusCode();
    return await resp.Content.ReadFromJsonAsync<PAMaskenReadDto>();
}


        public async Task<PAMaskenReadDto?> UpdateAsync(string id, PAMaskenUpdateDto dto)
        {
            var rel = $"pamaske/{Uri.EscapeDataString(id)}";
            var resp = await Api.PutAsJsonAsync(rel, dto);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<PAMaskenReadDto>();
        }

       

        public async Task<bool> DeleteAsync(string id)
        {
            var rel = $"pamaske/{Uri.EscapeDataString(id)}";
            var resp = await Api.DeleteAsync(rel);

            // A missing mask gives false, any other failing status throws, and success gives true.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return false;

            resp.EnsureSuccessStatusCode();
            return true;
        }

    }

  

}
