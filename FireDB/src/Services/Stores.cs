/*
 * Four classes, each a client-side store that maps create, read, update, patch and delete calls
 * onto HTTP requests for one kind of service clothing under dienstkleidung/. The classes are built
 * the same way: an injected HttpClient and JsonSerializerOptions are their only state, and every
 * call is a separate round trip with no caching. Ids are escaped into one path segment. Create,
 * update and patch return the server's JSON reply. A 404 turns into null on a read and false on a
 * delete. Because every path is relative, the HttpClient needs a BaseAddress before any method
 * runs.
 */
using FireDB.Models.AusruestungModels;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace FireDB.Services
{
    /// <summary>
    /// Trousers store for BasePath; CreateAsync forces the discriminator to "hose".
    /// </summary>
    public class DienstHoseStore : IDataStoreStringId<
            DienstHoseReadDto, DienstHoseCreateDto, DienstHoseUpdateDto>
    {
        /// <summary>
        /// BasePath has no leading slash, so each request is resolved against this client's
        /// BaseAddress.
        /// </summary>
        private readonly HttpClient _api;
        /// <summary>
        /// Used for both the request bodies and the parsed replies, so naming rules match in both
        /// directions.
        /// </summary>
        private readonly JsonSerializerOptions _json;
        private const string BasePath = "dienstkleidung/hose";

        public DienstHoseStore(HttpClient api, JsonSerializerOptions json)
        {
            _api = api;
            _json = json;
        }

        public async Task<IEnumerable<DienstHoseReadDto>> GetAllAsync()
        {
            var res = await _api.GetAsync(BasePath);
            // The exception message carries the status code and reason phrase but not the response
            // body.
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"GET {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}");
            // A body of JSON null deserializes to null and becomes an empty sequence here, so
            // callers never get a null list.
            return await res.Content.ReadFromJsonAsync<IEnumerable<DienstHoseReadDto>>(_json)
                   ?? Enumerable.Empty<DienstHoseReadDto>();
        }

        public async Task<DienstHoseReadDto> GetByIdAsync(string id)
        {
            // Escaping keeps the id as a single segment: "A/7" is sent as "A%2F7" rather than as
            // two segments. A null id throws ArgumentNullException before any request is sent.
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            try
            {
                // On a non-success status, GetFromJsonAsync throws an HttpRequestException with
                // StatusCode set, which the filter below checks.
                return await _api.GetFromJsonAsync<DienstHoseReadDto>(path, _json);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // Only 404 becomes null. Other statuses and transport failures still reach the
                // caller.
                return null;
            }
        }
        // Optionaler Alias, falls irgendwo GetAsync erwartet wird
        public Task<DienstHoseReadDto> GetAsync(string id) => GetByIdAsync(id);

        public async Task<DienstHoseReadDto> CreateAsync(DienstHoseCreateDto dto)
        {
            // Erzwinge Discriminator (hilft beim Polymorphismus)
            if (!string.Equals(dto.dienstkleidung_typ, "hose", StringComparison.OrdinalIgnoreCase))
                dto.dienstkleidung_typ = "hose";

            // The caller's dto has already been changed in place. "HOSE" passes the
            // case-insensitive check and is sent unchanged, while null or "jacke" is replaced by
            // "hose".
            var res = await _api.PostAsJsonAsync(BasePath, dto, _json);
            if (!res.IsSuccessStatusCode)
            {
                // The server's error text is appended to the message, so validation details reach
                // the caller, which the GET and PUT paths do not provide.
                var body = await res.Content.ReadAsStringAsync();
                throw new HttpRequestException($"POST {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");
            }
            // Returns the item as the server reports it after creation, not the dto that was
            // posted.
            return await res.Content.ReadFromJsonAsync<DienstHoseReadDto>(_json);
        }

        public async Task<DienstHoseReadDto> UpdateAsync(string id, DienstHoseUpdateDto dto)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            var res = await _api.PutAsJsonAsync(path, dto, _json);
            // Throws on any failure status, including 404, and gives no response body, unlike
            // GetByIdAsync and DeleteAsync.
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<DienstHoseReadDto>(_json);
        }

        /// <summary>
        /// Serializes whatever object it is given as the PATCH body, so only the properties that
        /// object carries are sent. AssignAsync passes an anonymous object with one zugewiesen_zu
        /// property, whose name may still be changed by _json's naming policy.
        /// </summary>
        private async Task<DienstHoseReadDto> PatchAsync(string id, object patchDoc)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            var req = new HttpRequestMessage(HttpMethod.Patch, path)
            {
                Content = JsonContent.Create(patchDoc, options: _json)
            };
            var res = await _api.SendAsync(req);
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<DienstHoseReadDto>(_json);
        }

        // Beispiel: Assign (wenn dein Backend so ein Feld hat)
        public Task<DienstHoseReadDto> AssignAsync(string id, string zugewiesenZu)
            => PatchAsync(id, new { zugewiesen_zu = zugewiesenZu });

        public async Task<bool> DeleteAsync(string id)
        {
            // The query flag is sent as false on every delete, and no overload lets it be changed.
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}?soft_if_referenced=false";
            var res = await _api.DeleteAsync(path);
            // This is checked before EnsureSuccessStatusCode, which would otherwise throw for 404,
            // so a missing item yields false.
            if (res.StatusCode == HttpStatusCode.NotFound) return false;
            res.EnsureSuccessStatusCode();
            return true;
        }
    }
}

namespace FireDB.Services
{
    /// <summary>
    /// Jacket store. It has the same request shapes as the trousers store, but its BasePath and
    /// forced discriminator differ.
    /// </summary>
    public class DienstJackeStore : IDataStoreStringId<
            DienstJackeReadDto, DienstJackeCreateDto, DienstJackeUpdateDto>
    {
        private readonly HttpClient _api;
        private readonly JsonSerializerOptions _json;
        /// <summary>
        /// Changing this string moves every endpoint of this class at once, including the delete
        /// query path.
        /// </summary>
        private const string BasePath = "dienstkleidung/jacke";

        public DienstJackeStore(HttpClient api, JsonSerializerOptions json)
        {
            _api = api;
            _json = json;
        }

        public async Task<IEnumerable<DienstJackeReadDto>> GetAllAsync()
        {
            var res = await _api.GetAsync(BasePath);
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"GET {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}");
            return await res.Content.ReadFromJsonAsync<IEnumerable<DienstJackeReadDto>>(_json)
                   ?? Enumerable.Empty<DienstJackeReadDto>();
        }

        public async Task<DienstJackeReadDto> GetByIdAsync(string id)
        {
            // An id such as "J 12" is escaped to "J%2012".
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            try
            {
                return await _api.GetFromJsonAsync<DienstJackeReadDto>(path, _json);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // Null marks a missing jacket. A 500 or a timeout still throws.
                return null;
            }
        }
        // Optionaler Alias, falls irgendwo GetAsync erwartet wird
        public Task<DienstJackeReadDto> GetAsync(string id) => GetByIdAsync(id);

        public async Task<DienstJackeReadDto> CreateAsync(DienstJackeCreateDto dto)
        {
            // Erzwinge Discriminator (hilft beim Polymorphismus)
            if (!string.Equals(dto.dienstkleidung_typ, "jacke", StringComparison.OrdinalIgnoreCase))
                dto.dienstkleidung_typ = "jacke";

            // By this point dienstkleidung_typ is "jacke" in any casing, for example "Jacke" stays
            // as it is, so the server receives a matching discriminator.
            var res = await _api.PostAsJsonAsync(BasePath, dto, _json);
            if (!res.IsSuccessStatusCode)
            {
                var body = await res.Content.ReadAsStringAsync();
                throw new HttpRequestException($"POST {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");
            }
            return await res.Content.ReadFromJsonAsync<DienstJackeReadDto>(_json);
        }

        public async Task<DienstJackeReadDto> UpdateAsync(string id, DienstJackeUpdateDto dto)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            var res = await _api.PutAsJsonAsync(path, dto, _json);
            // Failure throws before the body is read, so callers see no partial result.
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<DienstJackeReadDto>(_json);
        }

        private async Task<DienstJackeReadDto> PatchAsync(string id, object patchDoc)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            var req = new HttpRequestMessage(HttpMethod.Patch, path)
            {
                Content = JsonContent.Create(patchDoc, options: _json)
            };
            var res = await _api.SendAsync(req);
            res.EnsureSuccessStatusCode();
            // The patch reply is parsed with the same options, so a reply of JSON null gives a
            // null result.
            return await res.Content.ReadFromJsonAsync<DienstJackeReadDto>(_json);
        }

        // Beispiel: Assign (wenn dein Backend so ein Feld hat)
        public Task<DienstJackeReadDto> AssignAsync(string id, string zugewiesenZu)
            => PatchAsync(id, new { zugewiesen_zu = zugewiesenZu });

        public async Task<bool> DeleteAsync(string id)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}?soft_if_referenced=false";
            var res = await _api.DeleteAsync(path);
            // 404 means false. Every other non-success status throws, and any success status means
            // true.
            if (res.StatusCode == HttpStatusCode.NotFound) return false;
            res.EnsureSuccessStatusCode();
            return true;
        }
    }
}

namespace FireDB.Services
{
    /// <summary>
    /// Cap store following the same pattern, with "muetze" as path segment and discriminator.
    /// </summary>
    public class DienstMuetzeStore : IDataStoreStringId<
            DienstMuetzeReadDto, DienstMuetzeCreateDto, DienstMuetzeUpdateDto>
    {
        private readonly HttpClient _api;
        private readonly JsonSerializerOptions _json;
        /// <summary>
        /// Each request path starts here, with escaped ids appended after a slash.
        /// </summary>
        private const string BasePath = "dienstkleidung/muetze";

        public DienstMuetzeStore(HttpClient api, JsonSerializerOptions json)
        {
            _api = api;
            _json = json;
        }

        public async Task<IEnumerable<DienstMuetzeReadDto>> GetAllAsync()
        {
            var res = await _api.GetAsync(BasePath);
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"GET {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}");
            // Falls back to an empty sequence when the reply deserializes to null.
            return await res.Content.ReadFromJsonAsync<IEnumerable<DienstMuetzeReadDto>>(_json)
                   ?? Enumerable.Empty<DienstMuetzeReadDto>();
        }

        public async Task<DienstMuetzeReadDto> GetByIdAsync(string id)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            try
            {
                return await _api.GetFromJsonAsync<DienstMuetzeReadDto>(path, _json);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // Callers must check for null here, because the signature does not show that a
                // lookup can miss.
                return null;
            }
        }
        // Optionaler Alias, falls irgendwo GetAsync erwartet wird
        public Task<DienstMuetzeReadDto> GetAsync(string id) => GetByIdAsync(id);

        public async Task<DienstMuetzeReadDto> CreateAsync(DienstMuetzeCreateDto dto)
        {
            // Erzwinge Discriminator (hilft beim Polymorphismus)
            if (!string.Equals(dto.dienstkleidung_typ, "muetze", StringComparison.OrdinalIgnoreCase))
                dto.dienstkleidung_typ = "muetze";

            // A dto whose type was "MUETZE" is posted unchanged, while "hose" is overwritten to
            // "muetze".
            var res = await _api.PostAsJsonAsync(BasePath, dto, _json);
            if (!res.IsSuccessStatusCode)
            {
                var body = await res.Content.ReadAsStringAsync();
                throw new HttpRequestException($"POST {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");
            }
            return await res.Content.ReadFromJsonAsync<DienstMuetzeReadDto>(_json);
        }

        public async Task<DienstMuetzeReadDto> UpdateAsync(string id, DienstMuetzeUpdateDto dto)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            var res = await _api.PutAsJsonAsync(path, dto, _json);
            res.EnsureSuccessStatusCode();
            // Returns the server's updated cap.
            return await res.Content.ReadFromJsonAsync<DienstMuetzeReadDto>(_json);
        }

        private async Task<DienstMuetzeReadDto> PatchAsync(string id, object patchDoc)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            var req = new HttpRequestMessage(HttpMethod.Patch, path)
            {
                Content = JsonContent.Create(patchDoc, options: _json)
            };
            var res = await _api.SendAsync(req);
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<DienstMuetzeReadDto>(_json);
        }

        // Beispiel: Assign (wenn dein Backend so ein Feld hat)
        public Task<DienstMuetzeReadDto> AssignAsync(string id, string zugewiesenZu)
            => PatchAsync(id, new { zugewiesen_zu = zugewiesenZu });

        public async Task<bool> DeleteAsync(string id)
        {
            // The id is escaped before the fixed query string is attached.
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}?soft_if_referenced=false";
            var res = await _api.DeleteAsync(path);
            // Deleting an id that is already gone gives false rather than an error.
            if (res.StatusCode == HttpStatusCode.NotFound) return false;
            res.EnsureSuccessStatusCode();
            return true;
        }
    }
}

namespace FireDB.Services
{
    /// <summary>
    /// Shoes store. Every method mirrors the other three classes with BasePath
    /// "dienstkleidung/schuhe".
    /// </summary>
    public class DienstSchuheStore : IDataStoreStringId<
            DienstSchuheReadDto, DienstSchuheCreateDto, DienstSchuheUpdateDto>
    {
        private readonly HttpClient _api;
        private readonly JsonSerializerOptions _json;
        private const string BasePath = "dienstkleidung/schuhe";

        public DienstSchuheStore(HttpClient api, JsonSerializerOptions json)
        {
            _api = api;
            _json = json;
        }

        public async Task<IEnumerable<DienstSchuheReadDto>> GetAllAsync()
        {
            var res = await _api.GetAsync(BasePath);
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"GET {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}");
            // The JSON array is deserialized into read DTOs using the shared options.
            return await res.Content.ReadFromJsonAsync<IEnumerable<DienstSchuheReadDto>>(_json)
                   ?? Enumerable.Empty<DienstSchuheReadDto>();
        }

        public async Task<DienstSchuheReadDto> GetByIdAsync(string id)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            try
            {
                return await _api.GetFromJsonAsync<DienstSchuheReadDto>(path, _json);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // A 404 becomes null. All other errors propagate.
                return null;
            }
        }
        // Optionaler Alias, falls irgendwo GetAsync erwartet wird
        public Task<DienstSchuheReadDto> GetAsync(string id) => GetByIdAsync(id);

        public async Task<DienstSchuheReadDto> CreateAsync(DienstSchuheCreateDto dto)
        {
            // Erzwinge Discriminator (hilft beim Polymorphismus)
            if (!string.Equals(dto.dienstkleidung_typ, "schuhe", StringComparison.OrdinalIgnoreCase))
                dto.dienstkleidung_typ = "schuhe";

            // Posted with dienstkleidung_typ forced to "schuhe" unless it already matched ignoring
            // case.
            var res = await _api.PostAsJsonAsync(BasePath, dto, _json);
            if (!res.IsSuccessStatusCode)
            {
                var body = await res.Content.ReadAsStringAsync();
                // The message combines the method, path, status and server body on two lines.
                throw new HttpRequestException($"POST {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");
            }
            return await res.Content.ReadFromJsonAsync<DienstSchuheReadDto>(_json);
        }

        public async Task<DienstSchuheReadDto> UpdateAsync(string id, DienstSchuheUpdateDto dto)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            var res = await _api.PutAsJsonAsync(path, dto, _json);
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<DienstSchuheReadDto>(_json);
        }

        private async Task<DienstSchuheReadDto> PatchAsync(string id, object patchDoc)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            // The PATCH request is built by hand and sent through SendAsync with a JSON body from
            // the given object.
            var req = new HttpRequestMessage(HttpMethod.Patch, path)
            {
                Content = JsonContent.Create(patchDoc, options: _json)
            };
            var res = await _api.SendAsync(req);
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<DienstSchuheReadDto>(_json);
        }

        // Beispiel: Assign (wenn dein Backend so ein Feld hat)
        public Task<DienstSchuheReadDto> AssignAsync(string id, string zugewiesenZu)
            => PatchAsync(id, new { zugewiesen_zu = zugewiesenZu });

        public async Task<bool> DeleteAsync(string id)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}?soft_if_referenced=false";
            var res = await _api.DeleteAsync(path);
            if (res.StatusCode == HttpStatusCode.NotFound) return false;
            // Throws for any non-404 failure status.
            res.EnsureSuccessStatusCode();
            return true;
        }
    }
}
