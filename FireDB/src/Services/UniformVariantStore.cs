/*
 * Four HTTP stores for uniform clothing items share the same logic and differ only in their
 * relative BasePath and in the type string that create forces. Each store implements
 * IDataStoreStringId with list, get-by-id, create, full update, a PATCH that sets the assignment,
 * and delete. Errors are handled differently per operation. GetAllAsync and CreateAsync throw
 * their own HttpRequestException, and only CreateAsync includes the body. GetByIdAsync and
 * DeleteAsync map 404 to null or false. UpdateAsync, the PATCH helper and the remaining delete
 * failures use EnsureSuccessStatusCode. A change in one class has to be repeated in the other
 * three to keep their behavior aligned.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models.AusruestungModels;

namespace FireDB.Services
{
    // ------------------------------
    // Uniform HOSEN
    // ------------------------------
    public class UniformHoseStore : IDataStoreStringId<UniformHoseReadDto, UniformHoseCreateDto, UniformHoseUpdateDto>
    {
        private readonly HttpClient _api;
        private readonly JsonSerializerOptions _json;
        /// <summary>
        /// The path is relative, so it resolves against the HttpClient's BaseAddress; ids are
        /// appended as one escaped segment, for example "uniform/hose/a%2Fb" for the id "a/b".
        /// </summary>
        private const string BasePath = "uniform/hose";

        /// <summary>
        /// Both arguments are stored without null checks, and the serializer options are required
        /// here, with no fallback.
        /// </summary>
        public UniformHoseStore(HttpClient api, JsonSerializerOptions json)
        { _api = api; _json = json; }

        public async Task<IEnumerable<UniformHoseReadDto>> GetAllAsync()
        {
            var res = await _api.GetAsync(BasePath);
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"GET {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}");
            // A JSON null body becomes an empty sequence, so callers never have to check for null.
            return await res.Content.ReadFromJsonAsync<IEnumerable<UniformHoseReadDto>>(_json) ?? Enumerable.Empty<UniformHoseReadDto>();
        }

        public async Task<UniformHoseReadDto?> GetByIdAsync(string id)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            // GetFromJsonAsync throws HttpRequestException with StatusCode set on failure. The
            // filter catches only 404, which becomes null, and every other status propagates.
            try { return await _api.GetFromJsonAsync<UniformHoseReadDto>(path, _json); }
            catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound) { return null; }
        }

        /// <summary>
        /// GetAsync is an alias that forwards to GetByIdAsync without changing behavior.
        /// </summary>
        public Task<UniformHoseReadDto?> GetAsync(string id) => GetByIdAsync(id);

        public async Task<UniformHoseReadDto> CreateAsync(UniformHoseCreateDto dto)
        {
            // The comparison ignores case, so "Hose" is kept as is, while null or any other value,
            // such as "jacke", is overwritten with "hose". The DTO is changed in place, and the
            // caller sees the change.
            if (!string.Equals(dto.uniformkleidung_typ, "hose", StringComparison.OrdinalIgnoreCase))
                dto.uniformkleidung_typ = "hose";

            var res = await _api.PostAsJsonAsync(BasePath, dto, _json);
            if (!res.IsSuccessStatusCode)
            {
                // The response body is read only on failure and added after a newline, so the
                // server's error text appears in the exception message.
                var body = await res.Content.ReadAsStringAsync();
                throw new HttpRequestException($"POST {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");
            }
            return await res.Content.ReadFromJsonAsync<UniformHoseReadDto>(_json)!;
        }

        public async Task<UniformHoseReadDto?> UpdateAsync(string id, UniformHoseUpdateDto dto)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            var res = await _api.PutAsJsonAsync(path, dto, _json);
            // Any non-2xx status, including 404, throws here rather than returning null, and the
            // exception carries no response body.
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<UniformHoseReadDto>(_json)!;
        }

        /// <summary>
        /// Sends any object as a JSON PATCH body with the store's serializer options; in this class
        /// only AssignAsync calls it.
        /// </summary>
        private async Task<UniformHoseReadDto?> PatchAsync(string id, object patchDoc)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            // A new request message is built for each call, because an HttpRequestMessage cannot
            // be sent twice.
            var req = new HttpRequestMessage(HttpMethod.Patch, path)
            {
                Content = JsonContent.Create(patchDoc, options: _json)
            };
            var res = await _api.SendAsync(req);
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<UniformHoseReadDto>(_json)!;
        }

        /// <summary>
        /// With default naming, AssignAsync("7", "M-12") sends PATCH uniform/hose/7 with the body
        /// {"zugewiesen_zu":"M-12"}. A null zugewiesenZu is written as an explicit JSON null unless
        /// the options ignore null values.
        /// </summary>
        public Task<UniformHoseReadDto?> AssignAsync(string id, string? zugewiesenZu)
            => PatchAsync(id, new { zugewiesen_zu = zugewiesenZu });

        public async Task<bool> DeleteAsync(string id)
        {
            // The query flag is added after the escaped id, giving for example
            // "uniform/hose/7?soft_if_referenced=false" on every delete.
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}?soft_if_referenced=false";
            var res = await _api.DeleteAsync(path);
            // 404 is tested before EnsureSuccessStatusCode, so deleting a missing item returns
            // false, while any other failure throws.
            if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return false;
            res.EnsureSuccessStatusCode();
            return true;
        }
    }

    // ------------------------------
    // Uniform JACKEN
    // ------------------------------
    public class UniformJackeStore : IDataStoreStringId<UniformJackeReadDto, UniformJackeCreateDto, UniformJackeUpdateDto>
    {
        private readonly HttpClient _api;
        private readonly JsonSerializerOptions _json;
        /// <summary>
        /// Same layout as the hose store, with the item type "jacke"; for example, id "12" gives
        /// "uniform/jacke/12".
        /// </summary>
        private const string BasePath = "uniform/jacke";

        public UniformJackeStore(HttpClient api, JsonSerializerOptions json)
        { _api = api; _json = json; }

        public async Task<IEnumerable<UniformJackeReadDto>> GetAllAsync()
        {
            var res = await _api.GetAsync(BasePath);
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"GET {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}");
            // As in the other stores, a JSON null list becomes an empty sequence.
            return await res.Content.ReadFromJsonAsync<IEnumerable<UniformJackeReadDto>>(_json) ?? Enumerable.Empty<UniformJackeReadDto>();
        }

        public async Task<UniformJackeReadDto?> GetByIdAsync(string id)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            try { return await _api.GetFromJsonAsync<UniformJackeReadDto>(path, _json); }
            catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound) { return null; }
        }

        public Task<UniformJackeReadDto?> GetAsync(string id) => GetByIdAsync(id);

        public async Task<UniformJackeReadDto> CreateAsync(UniformJackeCreateDto dto)
        {
            // Forces the type to "jacke" in the same case-insensitive way, and the change remains
            // on the caller's DTO.
            if (!string.Equals(dto.uniformkleidung_typ, "jacke", StringComparison.OrdinalIgnoreCase))
                dto.uniformkleidung_typ = "jacke";

            var res = await _api.PostAsJsonAsync(BasePath, dto, _json);
            if (!res.IsSuccessStatusCode)
            {
                var body = await res.Content.ReadAsStringAsync();
                throw new HttpRequestException($"POST {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");
            }
            return await res.Content.ReadFromJsonAsync<UniformJackeReadDto>(_json)!;
        }

        public async Task<UniformJackeReadDto?> UpdateAsync(string id, UniformJackeUpdateDto dto)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            var res = await _api.PutAsJsonAsync(path, dto, _json);
            // Failures throw without the response body, unlike CreateAsync, which adds it to the
            // message.
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<UniformJackeReadDto>(_json)!;
        }

        private async Task<UniformJackeReadDto?> PatchAsync(string id, object patchDoc)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            var req = new HttpRequestMessage(HttpMethod.Patch, path)
            {
                Content = JsonContent.Create(patchDoc, options: _json)
            };
            var res = await _api.SendAsync(req);
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<UniformJackeReadDto>(_json)!;
        }

        public Task<UniformJackeReadDto?> AssignAsync(string id, string? zugewiesenZu)
            => PatchAsync(id, new { zugewiesen_zu = zugewiesenZu });

        public async Task<bool> DeleteAsync(string id)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}?soft_if_referenced=false";
            var res = await _api.DeleteAsync(path);
            // 404 returns false before the general status check, which matches the other stores.
            if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return false;
            res.EnsureSuccessStatusCode();
            return true;
        }
    }

    // ------------------------------
    // Uniform MÜTZEN
    // ------------------------------
    public class UniformMuetzeStore : IDataStoreStringId<UniformMuetzeReadDto, UniformMuetzeCreateDto, UniformMuetzeUpdateDto>
    {
        private readonly HttpClient _api;
        private readonly JsonSerializerOptions _json;
        /// <summary>
        /// Same layout, with the item type "muetze"; for example, id "3" gives "uniform/muetze/3".
        /// </summary>
        private const string BasePath = "uniform/muetze";

        public UniformMuetzeStore(HttpClient api, JsonSerializerOptions json)
        { _api = api; _json = json; }

        public async Task<IEnumerable<UniformMuetzeReadDto>> GetAllAsync()
        {
            var res = await _api.GetAsync(BasePath);
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"GET {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}");
            return await res.Content.ReadFromJsonAsync<IEnumerable<UniformMuetzeReadDto>>(_json) ?? Enumerable.Empty<UniformMuetzeReadDto>();
        }

        public async Task<UniformMuetzeReadDto?> GetByIdAsync(string id)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            // Only 404 becomes null; every other non-success status propagates as
            // HttpRequestException.
            try { return await _api.GetFromJsonAsync<UniformMuetzeReadDto>(path, _json); }
            catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound) { return null; }
        }

        public Task<UniformMuetzeReadDto?> GetAsync(string id) => GetByIdAsync(id);

        public async Task<UniformMuetzeReadDto> CreateAsync(UniformMuetzeCreateDto dto)
        {
            // Forces the type to "muetze"; a value such as "MUETZE" passes the check and is sent
            // unchanged.
            if (!string.Equals(dto.uniformkleidung_typ, "muetze", StringComparison.OrdinalIgnoreCase))
                dto.uniformkleidung_typ = "muetze";

            var res = await _api.PostAsJsonAsync(BasePath, dto, _json);
            if (!res.IsSuccessStatusCode)
            {
                var body = await res.Content.ReadAsStringAsync();
                throw new HttpRequestException($"POST {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");
            }
            return await res.Content.ReadFromJsonAsync<UniformMuetzeReadDto>(_json)!;
        }

        public async Task<UniformMuetzeReadDto?> UpdateAsync(string id, UniformMuetzeUpdateDto dto)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            var res = await _api.PutAsJsonAsync(path, dto, _json);
            // Any non-2xx status throws, including a missing item.
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<UniformMuetzeReadDto>(_json)!;
        }

        private async Task<UniformMuetzeReadDto?> PatchAsync(string id, object patchDoc)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            var req = new HttpRequestMessage(HttpMethod.Patch, path)
            {
                Content = JsonContent.Create(patchDoc, options: _json)
            };
            var res = await _api.SendAsync(req);
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<UniformMuetzeReadDto>(_json)!;
        }

        public Task<UniformMuetzeReadDto?> AssignAsync(string id, string? zugewiesenZu)
            => PatchAsync(id, new { zugewiesen_zu = zugewiesenZu });

        public async Task<bool> DeleteAsync(string id)
        {
            // Deletes always send soft_if_referenced=false in the query string.
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}?soft_if_referenced=false";
            var res = await _api.DeleteAsync(path);
            if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return false;
            res.EnsureSuccessStatusCode();
            return true;
        }
    }

    // ------------------------------
    // Uniform SCHUHE
    // ------------------------------
    public class UniformSchuheStore : IDataStoreStringId<UniformSchuheReadDto, UniformSchuheCreateDto, UniformSchuheUpdateDto>
    {
        private readonly HttpClient _api;
        private readonly JsonSerializerOptions _json;
        /// <summary>
        /// Same layout, with the item type "schuhe"; for example, id "5" gives "uniform/schuhe/5".
        /// </summary>
        private const string BasePath = "uniform/schuhe";

        public UniformSchuheStore(HttpClient api, JsonSerializerOptions json)
        { _api = api; _json = json; }

        public async Task<IEnumerable<UniformSchuheReadDto>> GetAllAsync()
        {
            var res = await _api.GetAsync(BasePath);
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"GET {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}");
            // A JSON null body is again replaced by an empty sequence.
            return await res.Content.ReadFromJsonAsync<IEnumerable<UniformSchuheReadDto>>(_json) ?? Enumerable.Empty<UniformSchuheReadDto>();
        }

        public async Task<UniformSchuheReadDto?> GetByIdAsync(string id)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            try { return await _api.GetFromJsonAsync<UniformSchuheReadDto>(path, _json); }
            catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound) { return null; }
        }

        public Task<UniformSchuheReadDto?> GetAsync(string id) => GetByIdAsync(id);

        public async Task<UniformSchuheReadDto> CreateAsync(UniformSchuheCreateDto dto)
        {
            // Forces the type to "schuhe"; null or another type's string is overwritten before the
            // POST.
            if (!string.Equals(dto.uniformkleidung_typ, "schuhe", StringComparison.OrdinalIgnoreCase))
                dto.uniformkleidung_typ = "schuhe";

            var res = await _api.PostAsJsonAsync(BasePath, dto, _json);
            if (!res.IsSuccessStatusCode)
            {
                var body = await res.Content.ReadAsStringAsync();
                // The exception message is the status line followed by the raw body on the next
                // line.
                throw new HttpRequestException($"POST {BasePath} failed: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");
            }
            return await res.Content.ReadFromJsonAsync<UniformSchuheReadDto>(_json)!;
        }

        public async Task<UniformSchuheReadDto?> UpdateAsync(string id, UniformSchuheUpdateDto dto)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            var res = await _api.PutAsJsonAsync(path, dto, _json);
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<UniformSchuheReadDto>(_json)!;
        }

        private async Task<UniformSchuheReadDto?> PatchAsync(string id, object patchDoc)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}";
            var req = new HttpRequestMessage(HttpMethod.Patch, path)
            {
                Content = JsonContent.Create(patchDoc, options: _json)
            };
            var res = await _api.SendAsync(req);
            // PATCH failures throw through EnsureSuccessStatusCode, so AssignAsync never returns
            // null for a failed status.
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<UniformSchuheReadDto>(_json)!;
        }

        public Task<UniformSchuheReadDto?> AssignAsync(string id, string? zugewiesenZu)
            => PatchAsync(id, new { zugewiesen_zu = zugewiesenZu });

        public async Task<bool> DeleteAsync(string id)
        {
            var path = $"{BasePath}/{Uri.EscapeDataString(id)}?soft_if_referenced=false";
            var res = await _api.DeleteAsync(path);
            // A missing item gives false, while any other non-success status throws.
            if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return false;
            res.EnsureSuccessStatusCode();
            return true;
        }
    }
}
