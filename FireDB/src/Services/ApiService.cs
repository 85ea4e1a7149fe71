using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models;

namespace FireDB.Services
{
    /// <summary>
    /// The typed calls around incidents and services (current incident/service, participations,
    /// their XLSX exports, vehicles, breathing apparatus use). Paths are relative to the "Api"
    /// client's base address; a non-success status throws.
    /// </summary>
    public sealed class ApiService : IApiService
    {
        /// <summary>
        /// Web defaults already bring camelCase names for properties without JsonPropertyName,
        /// case-insensitive reading, and numbers read from quoted strings. The extra flag repeats
        /// one of them.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        };

        private readonly HttpClient _http;
        private readonly string _baseUrl;

        public ApiService(HttpClient http, string baseUrl)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
            // A null base becomes "". Trailing slashes are stripped so that appending "/" leaves
            // exactly one.
            _baseUrl = (baseUrl ?? "").TrimEnd('/');
            // A client without base address gets the configured one, so relative paths resolve.
            _http.BaseAddress ??= new Uri(_baseUrl + "/");
        }

        public Task<IList<EinsatzteilnahmeRow>> GetEinsatzteilnahmenByNummerAsync(string einsatznummer)
            => GetListAsync<EinsatzteilnahmeRow>("einsatzteilnahmen?einsatznummer=" + Uri.EscapeDataString(einsatznummer ?? ""));

        public Task<IList<DienstteilnahmeRow>> GetDienstteilnahmenByNummerAsync(string dienstnummer)
            => GetListAsync<DienstteilnahmeRow>("dienstteilnahmen?dienstnummer=" + Uri.EscapeDataString(dienstnummer ?? ""));

        /// <summary>
        /// The latest incident, or null when the server has none (JSON null).
        /// </summary>
        public Task<EinsatzDto> GetAktuellenEinsatzAsync() => GetAsync<EinsatzDto>("einsatz/aktuell");

        public Task<DienstDto> GetAktuellenDienstAsync() => GetAsync<DienstDto>("dienst/aktuell");

        public Task<IList<FahrzeugDto>> GetFahrzeugAsync() => GetListAsync<FahrzeugDto>("fahrzeug");

        /// <summary>
        /// Returns how many participations the server saved.
        /// </summary>
        public async Task<int> UpsertEinsatzteilnahmenAsync(EinsatzteilnahmenUpsertRequest req)
        {
            using var resp = await _http.PostAsJsonAsync("einsatzteilnahmen", req, Json);
            await EnsureSuccessAsync(resp);
            // The body must be a bare JSON number. Anything else makes ReadFromJsonAsync throw.
            return await resp.Content.ReadFromJsonAsync<int>(Json);
        }

        public Task<Stream> ExportEinsatzteilnahmenXlsxAsync(string einsatznummer)
            => GetStreamAsync("einsatzteilnahmen/export?einsatznummer=" + Uri.EscapeDataString(einsatznummer ?? ""));

        public async Task<int> AddDienstteilnahmenAsync(string dienstnummer, string mitgliedUuid)
        {
            // Dictionary keys are not touched by the camelCase policy, so "mitglied_id" goes out
            // exactly as written.
            var body = new Dictionary<string, string> { ["dienstnummer"] = dienstnummer, ["mitglied_id"] = mitgliedUuid };
            using var resp = await _http.PostAsJsonAsync("dienstteilnahmen", body, Json);
            await EnsureSuccessAsync(resp);
            return await resp.Content.ReadFromJsonAsync<int>(Json);
        }

        public Task<Stream> ExportDienstteilnahmenXlsxAsync(string dienstnummer)
            => GetStreamAsync("dienstteilnahmen/export?dienstnummer=" + Uri.EscapeDataString(dienstnummer ?? ""));

        public Task<IList<EinsatzteilnahmeRow>> GetEinsatzteilnahmenAsync(int einsatzId)
            => GetListAsync<EinsatzteilnahmeRow>($"einsatzteilnahmen?einsatz_id={einsatzId}");

        public Task<IList<DienstteilnahmeRow>> GetDienstteilnahmenAsync(int dienstId)
            => GetListAsync<DienstteilnahmeRow>($"dienstteilnahmen?dienst_id={dienstId}");

        public Task<IList<EinsatzReadDto>> GetEinsaetzeAsync(CancellationToken ct = default)
            => GetListAsync<EinsatzReadDto>("einsatz", ct);

        public Task<IList<DienstReadDto>> GetDiensteAsync(CancellationToken ct = default)
            => GetListAsync<DienstReadDto>("dienst", ct);

        public Task<IList<NutzungRowDto>> GetNutzungPaGeraetByEinsatznummerAsync(string einsatznummer)
            => GetListAsync<NutzungRowDto>("nutzung_pa_geraet?einsatznummer=" + Uri.EscapeDataString(einsatznummer ?? ""));

        /// <summary>
        /// The incidents the member took part in.
        /// </summary>
        public Task<IList<EinsatzReadDto>> GetEinsaetzeMitTeilnahmeByMitgliedAsync(string mitgliedUuid, CancellationToken ct = default)
            => GetListAsync<EinsatzReadDto>("einsatzteilnahmen/einsaetze?mitglied_id=" + Uri.EscapeDataString(mitgliedUuid ?? ""), ct);

        private async Task<T> GetAsync<T>(string path, CancellationToken ct = default)
        {
            using var resp = await _http.GetAsync(path, ct);
            await EnsureSuccessAsync(resp);
            // The "!" only silences the nullable warning. A JSON null body still comes back as
            // null.
            return (await resp.Content.ReadFromJsonAsync<T>(Json, ct))!;
        }

        private async Task<IList<T>> GetListAsync<T>(string path, CancellationToken ct = default)
            => await GetAsync<List<T>>(path, ct) ?? new List<T>();

        /// <summary>
        /// The caller owns and disposes the stream (the file's bytes, held in memory).
        /// </summary>
        private async Task<Stream> GetStreamAsync(string path)
        {
            // This call takes no cancellation token, and the whole body is buffered.
            using var resp = await _http.GetAsync(path);
            await EnsureSuccessAsync(resp);
            // The bytes are copied before resp is disposed, so the returned stream outlives the
            // response.
            return new MemoryStream(await resp.Content.ReadAsByteArrayAsync());
        }

        private static async Task EnsureSuccessAsync(HttpResponseMessage resp)
        {
            if (resp.IsSuccessStatusCode) return;
            string body = "";
            // A failure while reading the body is swallowed, so the status error below is still
            // the one thrown.
            try { body = await resp.Content.ReadAsStringAsync(); } catch { }
            // The message holds the method, URI, status code, reason and any non-blank body.
            // StatusCode is also set on the exception for callers to test.
            throw new HttpRequestException(
                $"{resp.RequestMessage?.Method} {resp.RequestMessage?.RequestUri} -> {(int)resp.StatusCode} {resp.ReasonPhrase}" +
                (string.IsNullOrWhiteSpace(body) ? "" : $" | Body: {body}"), null, resp.StatusCode);
        }
    }
}
