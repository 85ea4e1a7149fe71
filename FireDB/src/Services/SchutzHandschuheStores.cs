/*
 * A generic base implements IDataStoreStringId once. Each concrete store only passes its clothing
 * type, which becomes the path segment and the value forced into every create DTO. Errors differ
 * by method. GetAllAsync and CreateAsync throw their own messages, and only the create message
 * includes the body. Update, assign and delete use EnsureSuccessStatusCode. Only get and delete
 * turn a 404 into a null or false result.
 */
using FireDB.Models.SchutzkleidungModels;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace FireDB.Services
{
    /// <summary>
    /// The REST pattern of the clothing stores (SchutzHelmStore and its siblings) for one piece type
    /// under "schutz/{kleidungTyp}": list throws on failure, a missing item is null on get and
    /// false on delete, create sets the type discriminator.
    /// </summary>
    public abstract class SchutzkleidungStoreBase<TRead, TCreate, TUpdate> : IDataStoreStringId<TRead, TCreate, TUpdate>
        where TRead : class where TCreate : SchutzkleidungCreateBase
    {
        private readonly HttpClient _api;
        private readonly JsonSerializerOptions _json;
        private readonly string _typ;
        /// <summary>
        /// For example, the type "handschuhe_pa" gives the list at "schutz/handschuhe_pa" and the
        /// items at "schutz/handschuhe_pa/{id}".
        /// </summary>
        private string BasePath => "schutz/" + _typ;

        protected SchutzkleidungStoreBase(HttpClient api, JsonSerializerOptions json, string kleidungTyp)
            => (_api, _json, _typ) = (api, json, kleidungTyp);

        public async Task<IEnumerable<TRead>> GetAllAsync()
        {
            var resp = await _api.GetAsync(BasePath);
            // Unlike in CreateAsync, the response body is not added to this message.
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"GET /{BasePath} failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");
            return await resp.Content.ReadFromJsonAsync<IEnumerable<TRead>>(_json) ?? Enumerable.Empty<TRead>();
        }

        public async Task<TRead?> GetByIdAsync(string id)
        {
            // GetFromJsonAsync throws HttpRequestException with StatusCode set when the request
            // fails. Only NotFound is mapped to null; other failures propagate.
            try { return await _api.GetFromJsonAsync<TRead>($"{BasePath}/{Uri.EscapeDataString(id)}", _json); }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { return null; }
        }

        public Task<TRead?> GetAsync(string id) => GetByIdAsync(id);

        public async Task<TRead> CreateAsync(TCreate dto)
        {
            // The comparison ignores case, so "HANDSCHUHE_PA" is sent as given, while a different
            // or missing type is replaced by the store's own.
            if (!string.Equals(dto.kleidung_typ, _typ, StringComparison.OrdinalIgnoreCase))
                dto.kleidung_typ = _typ;
            var resp = await _api.PostAsJsonAsync(BasePath, dto, _json);
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync();
                throw new HttpRequestException($"POST /{BasePath} failed: {(int)resp.StatusCode} {resp.ReasonPhrase}\n{body}");
            }
            return await resp.Content.ReadFromJsonAsync<TRead>(_json);
        }

        public async Task<TRead> UpdateAsync(string id, TUpdate dto)
        {
            var resp = await _api.PutAsJsonAsync($"{BasePath}/{Uri.EscapeDataString(id)}", dto, _json);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<TRead>(_json);
        }

        public async Task<TRead> AssignAsync(string id, string? zugewiesenZu)
        {
            // The body carries only the field zugewiesen_zu, built from an anonymous object with
            // the shared JSON options.
            var req = new HttpRequestMessage(HttpMethod.Patch, $"{BasePath}/{Uri.EscapeDataString(id)}")
            {
                Content = JsonContent.Create(new { zugewiesen_zu = zugewiesenZu }, options: _json)
            };
            var resp = await _api.SendAsync(req);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<TRead>(_json);
        }

        public async Task<bool> DeleteAsync(string id)
        {
            // The query flag is false on every delete. A 404 gives false, other failures throw,
            // and any other success returns true.
            var resp = await _api.DeleteAsync($"{BasePath}/{Uri.EscapeDataString(id)}?soft_if_referenced=false");
            if (resp.StatusCode == HttpStatusCode.NotFound) return false;
            resp.EnsureSuccessStatusCode();
            return true;
        }
    }

    /// <summary>Gloves for breathing apparatus use (schutz/handschuhe_pa).</summary>
    public class SchutzHandschuhePAStore : SchutzkleidungStoreBase<SchutzHandschuhePAReadDto, SchutzHandschuhePACreateDto, SchutzHandschuhePAUpdateDto>
    {
        /// <summary>
        /// This string sets both the route segment and the kleidung_typ that CreateAsync writes
        /// into each new item.
        /// </summary>
        public SchutzHandschuhePAStore(HttpClient api, JsonSerializerOptions json) : base(api, json, "handschuhe_pa") { }
    }

    /// <summary>Gloves for technical rescue (schutz/handschuhe_th).</summary>
    public class SchutzHandschuheTHStore : SchutzkleidungStoreBase<SchutzHandschuheTHReadDto, SchutzHandschuheTHCreateDto, SchutzHandschuheTHUpdateDto>
    {
        /// <summary>
        /// In the same way, "handschuhe_th" gives the route "schutz/handschuhe_th" and the create
        /// discriminator.
        /// </summary>
        public SchutzHandschuheTHStore(HttpClient api, JsonSerializerOptions json) : base(api, json, "handschuhe_th") { }
    }
}
