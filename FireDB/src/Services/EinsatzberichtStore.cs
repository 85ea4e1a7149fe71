/*
 * Client for the report resource at "einsatzbericht", implementing string-keyed CRUD over read,
 * create and update DTOs. Every call goes through the shared HttpClient with the given serializer
 * options. Failures differ by method: listing throws through EnsureSuccessStatusCode, lookup
 * returns null, create and update throw with the request and response text, and delete returns
 * false.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using FireDB.Config;
using FireDB.Models;

namespace FireDB.Services
{
    public class EinsatzberichtStore : IDataStoreStringId<
        FireDB.Models.EinsatzberichtReadDto,
        FireDB.Models.EinsatzberichtCreateDto,
        FireDB.Models.EinsatzberichtUpdateDto>
    {
        private readonly HttpClient _http;
        private readonly JsonSerializerOptions _json;
        private const string BasePath = "einsatzbericht";

        /// <summary>
        /// Sets a base address only if the client has none, so a preconfigured address is kept.
        /// Note that this changes the shared client instance.
        /// </summary>
        public EinsatzberichtStore(HttpClient http, JsonSerializerOptions json)
        {
            _http = http;
            _json = json;
            if (_http.BaseAddress == null)
                _http.BaseAddress = AppConfig.GetApiBaseUri();
        }

        public async Task<IEnumerable<FireDB.Models.EinsatzberichtReadDto>> GetAllAsync()
        {
            var resp = await _http.GetAsync(BasePath);
            resp.EnsureSuccessStatusCode();
            using var stream = await resp.Content.ReadAsStreamAsync();
            return await JsonSerializer.DeserializeAsync<List<FireDB.Models.EinsatzberichtReadDto>>(stream, _json) 
                ?? new List<FireDB.Models.EinsatzberichtReadDto>();
        }

        /// <summary>
        /// Any non-success status, not only 404, returns null.
        /// </summary>
        public async Task<FireDB.Models.EinsatzberichtReadDto> GetByIdAsync(string id)
        {
            var resp = await _http.GetAsync($"{BasePath}/{id}");
            if (!resp.IsSuccessStatusCode)
                return null;
            using var stream = await resp.Content.ReadAsStreamAsync();
            // The id is put into the path as given, e.g. "einsatzbericht/42".
            return await JsonSerializer.DeserializeAsync<FireDB.Models.EinsatzberichtReadDto>(stream, _json);
        }

        public async Task<FireDB.Models.EinsatzberichtReadDto> CreateAsync(FireDB.Models.EinsatzberichtCreateDto item)
        {
            var json = JsonSerializer.Serialize(item, _json);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(BasePath, content);

            if (!response.IsSuccessStatusCode)
            {
                var raw = await response.Content.ReadAsStringAsync();
                // The message includes the serialized request JSON next to the server response, so
                // the failed payload can be compared with the server's complaint.
                throw new HttpRequestException(
                    $"HTTP {(int)response.StatusCode} ({response.ReasonPhrase})\n" +
                    $"POST {BasePath}\n" +
                    $"Request:\n{json}\n\n" +
                    $"Response:\n{raw}"
                );
            }

            using var stream = await response.Content.ReadAsStreamAsync();
            // A success body of JSON null returns null.
            return await JsonSerializer.DeserializeAsync<FireDB.Models.EinsatzberichtReadDto>(stream, _json);
        }

        public async Task<FireDB.Models.EinsatzberichtReadDto> UpdateAsync(string id, FireDB.Models.EinsatzberichtUpdateDto item)
        {
            var json = JsonSerializer.Serialize(item, _json);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _http.PutAsync($"{BasePath}/{id}", content);

            if (!response.IsSuccessStatusCode)
            {
                var raw = await response.Content.ReadAsStringAsync();
                throw new HttpRequestException(
                    $"HTTP {(int)response.StatusCode} ({response.ReasonPhrase})\n" +
                    $"PUT {BasePath}/{id}\n" +
                    $"Request:\n{json}\n\n" +
                    $"Response:\n{raw}"
                );
            }

            using var stream = await response.Content.ReadAsStreamAsync();
            return await JsonSerializer.DeserializeAsync<FireDB.Models.EinsatzberichtReadDto>(stream, _json);
        }

        /// <summary>
        /// Returns the success flag instead of throwing. On failure the body is read but not passed
        /// on.
        /// </summary>
        public async Task<bool> DeleteAsync(string id)
        {
            var response = await _http.DeleteAsync($"{BasePath}/{id}");
            if (!response.IsSuccessStatusCode)
            {
                await response.Content.ReadAsStringAsync();
            }
            return response.IsSuccessStatusCode;
        }

    }
}
