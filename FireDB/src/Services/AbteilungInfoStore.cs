/*
 * Calls an HTTP API under the "abteilunginfo" prefix to read table and column metadata, to list,
 * create and delete rules, and to evaluate rules for a role. Each method builds a relative URL
 * from BasePath, so the injected HttpClient needs a BaseAddress. Responses are read with the
 * shared JSON options. Error statuses throw HttpRequestException through EnsureSuccessStatusCode,
 * except a 404 on delete.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models;

namespace FireDB.Services
{
    public class AbteilungInfoStore
    {
        private readonly HttpClient _api;
        private readonly JsonSerializerOptions _json;
        private const string BasePath = "abteilunginfo";

        public AbteilungInfoStore(HttpClient api, JsonSerializerOptions json)
        {
            _api = api;
            _json = json;
        }

        // DB introspection
        public async Task<List<TableInfoDto>> GetTablesAsync()
        {
            var resp = await _api.GetAsync($"{BasePath}/tables");
            resp.EnsureSuccessStatusCode();
            // A JSON null body deserializes to null, so an empty list is returned instead.
            return await resp.Content.ReadFromJsonAsync<List<TableInfoDto>>(_json) ?? new();
        }

        public async Task<List<ColumnInfoDto>> GetColumnsAsync(string table)
        {
            // The table name is escaped as a single path segment, so "a b/c" becomes "a%20b%2Fc"
            // and cannot add path levels.
            var resp = await _api.GetAsync($"{BasePath}/tables/{Uri.EscapeDataString(table)}/columns");
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<List<ColumnInfoDto>>(_json) ?? new();
        }

        // Rules CRUD
        public async Task<List<AbteilungInfoRuleReadDto>> GetRulesAsync(string? role = null)
        {
            // A null, empty or whitespace role leaves out the query string rather than sending an
            // empty filter.
            var url = string.IsNullOrWhiteSpace(role)
                ? $"{BasePath}/rules"
                : $"{BasePath}/rules?role={Uri.EscapeDataString(role)}";
            var resp = await _api.GetAsync(url);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<List<AbteilungInfoRuleReadDto>>(_json) ?? new();
        }

        public async Task<AbteilungInfoRuleReadDto> CreateRuleAsync(AbteilungInfoRuleCreateDto dto)
        {
            var resp = await _api.PostAsJsonAsync($"{BasePath}/rules", dto, _json);
            resp.EnsureSuccessStatusCode();
            // The body is returned as deserialized, without the fallback the list methods use.
            return await resp.Content.ReadFromJsonAsync<AbteilungInfoRuleReadDto>(_json);
        }

        public async Task<bool> DeleteRuleAsync(long id)
        {
            var resp = await _api.DeleteAsync($"{BasePath}/rules/{id}");
            // A 404 is reported as false; any other error status still throws on the next line.
            if (resp.StatusCode == HttpStatusCode.NotFound) return false;
            resp.EnsureSuccessStatusCode();
            return true;
        }

        // Evaluate
        public async Task<EvaluateResultDto> EvaluateAsync(string role)
        {
            var resp = await _api.GetAsync($"{BasePath}/evaluate?role={Uri.EscapeDataString(role)}");
            resp.EnsureSuccessStatusCode();
            // A null body becomes a result with an empty messages list.
            return await resp.Content.ReadFromJsonAsync<EvaluateResultDto>(_json) ?? new() { messages = new() };
        }
    }
}
