using System.Net;
using System.Net.Http.Json;

namespace FireDB.Services
{
    /// <summary>
    /// Key/value app information (e.g. the "wehr.*" texts of the start page): read by key prefix,
    /// replace one key, delete one key.
    /// </summary>
    public sealed class AppInfoStore
    {
        private readonly HttpClient _http;

        private const string BasePath = "app-info";

        public AppInfoStore(HttpClient http)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
        }

        public async Task<Dictionary<string, string>> GetByPrefixAsync(string prefix)
        {
            var map = await _http.GetFromJsonAsync<Dictionary<string, string>>(
                $"{BasePath}?prefix={Uri.EscapeDataString(prefix ?? "")}");
            return map ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// Stores the value under the key in place of any earlier one; the category is sent as the
        /// entry's source, the logged-in member as its author.
        /// </summary>
        public async Task ReplaceAsync(string key, string category, string value, string? details)
        {
            var body = new Dictionary<string, string?>
            {
                ["value"] = value ?? "",
                ["updated_by"] = SessionState.UserUuid,
                ["source"] = category,
                ["details"] = details
            };
            using var resp = await _http.PutAsJsonAsync($"{BasePath}/{Uri.EscapeDataString(key)}", body);
            resp.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// False when there was no entry under the key; other failures throw.
        /// </summary>
        public async Task<bool> DeleteAsync(string key)
        {
            using var resp = await _http.DeleteAsync($"{BasePath}/{Uri.EscapeDataString(key)}");
            if (resp.StatusCode == HttpStatusCode.NotFound) return false;
            resp.EnsureSuccessStatusCode();
            return true;
        }
    }
}
