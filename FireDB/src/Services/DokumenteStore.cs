/*
 * Wraps the server's document endpoints: template types, document requests, rendered downloads,
 * template files, attribute mapping and context preview. Each call builds an HttpRequestMessage on
 * a path relative to the injected HttpClient's base address and passes it through
 * EnsureUserHeader, which reads the logged-in user from the static SessionState. The CRUD methods
 * for types return result tuples instead of throwing; most others throw HttpRequestException with
 * status and body. A typical flow is CreateAnfrageAsync, then WaitForAnfrageAsync (which polls
 * GetAnfrageAsync), then DownloadAsync with the same id.
 */
using FireDB.Models;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace FireDB.Services
{
    public class DokumenteStore
    {
        private readonly HttpClient _api;
        private readonly JsonSerializerOptions _json;

        private const string BasePath = "dokumente";

        /// <summary>
        /// The client is required, but null options fall back to JsonSerializerDefaults.Web, which
        /// gives camelCase names and case-insensitive matching.
        /// </summary>
        public DokumenteStore(HttpClient api, JsonSerializerOptions json)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _json = json ?? new JsonSerializerOptions(JsonSerializerDefaults.Web);
        }

        /// <summary>
        /// Runs before every send, so a missing login fails locally with InvalidOperationException
        /// and no request is made. A header already on the request is left as it is.
        /// </summary>
        private static void EnsureUserHeader(HttpRequestMessage req)
        {
            var uuid = FireDB.SessionState.UserUuid;
            if (string.IsNullOrWhiteSpace(uuid))
                throw new InvalidOperationException("Kein Benutzer eingeloggt. (UserUuid fehlt)");

            if (!req.Headers.Contains("X-User-UUID"))
                req.Headers.TryAddWithoutValidation("X-User-UUID", uuid);
        }

        // -------------------------
        // Helpers
        // -------------------------
        private async Task<string> ReadBodySafeAsync(HttpResponseMessage res, CancellationToken ct = default)
        {
            // Any read failure yields an empty string, so error paths can still build their
            // message; callers then fall back to ReasonPhrase where the body is blank.
            try { return await res.Content.ReadAsStringAsync(ct); }
            catch { return ""; }
        }

        // -------------------------
        // Vorlagen-Typen (CRUD)
        // GET    /dokumente/typen
        // POST   /dokumente/typen
        // DELETE /dokumente/typen/<typ>
        // -------------------------
        public async Task<List<DokumentTypInfo>> GetTypenAsync(CancellationToken ct = default)
        {
            var url = "dokumente/typen";

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            EnsureUserHeader(req);

            using var res = await _api.SendAsync(req, ct);
            if (!res.IsSuccessStatusCode)
            {
                var body = await ReadBodySafeAsync(res, ct);
                throw new HttpRequestException($"GET {url} failed: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");
            }

            // A JSON null body becomes an empty list rather than null.
            return await res.Content.ReadFromJsonAsync<List<DokumentTypInfo>>(_json, ct) ?? new();
        }

        /// <summary>
        /// Reports the outcome as a tuple instead of throwing for HTTP errors; a missing login
        /// still throws from EnsureUserHeader.
        /// </summary>
        public async Task<(bool ok, string? typ, string? error)> CreateTypAsync(string name, CancellationToken ct = default)
        {
            var url = "dokumente/typen";

            // Body: { "name": "..." }
            var payload = JsonSerializer.Serialize(new { name }, _json);

            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json")
            };
            EnsureUserHeader(req);

            using var res = await _api.SendAsync(req, ct);
            var body = await ReadBodySafeAsync(res, ct);

            if (res.IsSuccessStatusCode)
            {
                // Server antwortet: { "success": true, "typ": "bericht" }
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    // A success body that is not JSON or has no "typ" still counts as success,
                    // with typ null.
                    var typ = doc.RootElement.TryGetProperty("typ", out var t) ? t.GetString() : null;
                    return (true, typ, null);
                }
                catch
                {
                    return (true, null, null);
                }
            }

            // error is the raw response body, or the reason phrase when the body is blank.
            return (false, null, string.IsNullOrWhiteSpace(body) ? res.ReasonPhrase : body);
        }

        public async Task<(bool ok, string? error)> DeleteTypAsync(string typ, CancellationToken ct = default)
        {
            // Normalised before escaping, e.g. " Bericht " becomes "bericht", giving
            // "dokumente/typen/bericht". A null typ becomes "" and targets "dokumente/typen/".
            typ = (typ ?? "").Trim().ToLowerInvariant();
            var url = $"dokumente/typen/{Uri.EscapeDataString(typ)}";

            using var req = new HttpRequestMessage(HttpMethod.Delete, url);
            EnsureUserHeader(req);

            using var res = await _api.SendAsync(req, ct);
            var body = await ReadBodySafeAsync(res, ct);

            if (res.IsSuccessStatusCode)
                return (true, null);

            return (false, string.IsNullOrWhiteSpace(body) ? res.ReasonPhrase : body);
        }

        // -------------------------
        // /dokumente/anfragen  (POST)
        // -------------------------
        public async Task<DokumentAnfrageRead> CreateAnfrageAsync(DokumentAnfrageCreate dto)
        {
            var url = $"{BasePath}/anfragen";

            var json = JsonSerializer.Serialize(dto, _json);

            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };

            EnsureUserHeader(req);

            // ResponseHeadersRead returns once headers arrive; the body is still read in full as a
            // string so it can be put into error messages or deserialized.
            using var res = await _api.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            var body = await res.Content.ReadAsStringAsync();

            if (!res.IsSuccessStatusCode)
            {
                // A 401 gets its own message that points at the X-User-UUID header.
                if (res.StatusCode == HttpStatusCode.Unauthorized)
                    throw new HttpRequestException($"POST {url} failed: 401 Unauthorized\nFehlt der Header X-User-UUID?\n{body}");

                throw new HttpRequestException($"POST {url} failed: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");
            }

            // A body of JSON null deserializes to null and is turned into
            // InvalidOperationException, so callers always get a value or an exception.
            var read = JsonSerializer.Deserialize<DokumentAnfrageRead>(body, _json);
            if (read is null)
                throw new InvalidOperationException("Server lieferte unerwarteten/leeren Body.");

            return read;
        }

        /// <summary>
        /// GET /dokumente/anfragen/{id} – muss ebenfalls den Header setzen (User-spezifisches Dokument)
        /// </summary>
        public async Task<DokumentAnfrageRead?> GetAnfrageAsync(string id)
        {
            var url = $"{BasePath}/anfragen/{Uri.EscapeDataString(id)}";

            using var req = new HttpRequestMessage(HttpMethod.Get, url);

            // WICHTIG: für User-spezifische Dokumente ist der Header nötig
            EnsureUserHeader(req);

            // No cancellation token is passed here, so this request runs under the HttpClient's
            // own timeout.
            using var res = await _api.SendAsync(req);

            if (!res.IsSuccessStatusCode)
            {
                // 404 kann vorkommen, wenn der Header fehlt/falsch ist ODER die Anfrage wirklich nicht mehr existiert
                if (res.StatusCode == HttpStatusCode.NotFound)
                    return null;

                if (res.StatusCode == HttpStatusCode.Unauthorized)
                    throw new HttpRequestException($"GET {url} failed: 401 Unauthorized\nFehlt der Header X-User-UUID?\n{await res.Content.ReadAsStringAsync()}");

                // Any other non-success status except 401 also returns null, so callers cannot
                // tell it apart from 404. WaitForAnfrageAsync counts these as not-found polls.
                return null;
            }

            return await res.Content.ReadFromJsonAsync<DokumentAnfrageRead>(_json);
        }

        /// <summary>
        /// Download von /dokumente/download/{id}
        /// </summary>
        public async Task<Stream?> DownloadAsync(string id)
        {
            var url = $"{BasePath}/download/{Uri.EscapeDataString(id)}";

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            EnsureUserHeader(req);

            // The response is disposed when the method returns, so the body is copied into a
            // MemoryStream first. The returned stream then stays readable on its own and the
            // caller owns it.
            using var res = await _api.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);

            if (!res.IsSuccessStatusCode)
            {
                if (res.StatusCode == HttpStatusCode.Unauthorized)
                    throw new HttpRequestException($"GET {url} failed: 401 Unauthorized\nFehlt der Header X-User-UUID?\n{await res.Content.ReadAsStringAsync()}");

                // Non-success statuses except 401 return null instead of throwing.
                return null;
            }

            var stream = await res.Content.ReadAsStreamAsync();
            var copy = new MemoryStream();
            await stream.CopyToAsync(copy);
            // Rewound so the caller reads from the start.
            copy.Position = 0;
            return copy;
        }

        /// <summary>
        /// Wartet, bis das Dokument gerendert ist (status=rendered) – ohne 404-false-negatives.
        /// </summary>
        public async Task<DokumentAnfrageRead?> WaitForAnfrageAsync(
            string id,
            TimeSpan? timeout = null,
            TimeSpan? firstDelay = null,
            TimeSpan? interval = null,
            CancellationToken cancellationToken = default)
        {
            // Defaults: wait 800 ms, then poll every 2 s, with an overall limit of 90 s. On
            // timeout the linked token cancels a delay or the loop check, and an
            // OperationCanceledException reaches the caller.
            timeout ??= TimeSpan.FromSeconds(90);
            firstDelay ??= TimeSpan.FromMilliseconds(800);
            interval ??= TimeSpan.FromSeconds(2);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(timeout.Value);

            // The first delay gives the server time to register the request before the first poll.
            await Task.Delay(firstDelay.Value, cts.Token);

            int consecutiveNotFound = 0;

            while (true)
            {
                cts.Token.ThrowIfCancellationRequested();

                try
                {
                    var current = await GetAnfrageAsync(id);

                    if (current is null)
                    {
                        consecutiveNotFound++;
                        // Only consecutive nulls count, and any found result resets the counter.
                        // The ninth null in a row throws. With the default timings that is about
                        // 0.8 s plus 8 × 2 s, roughly 17 s, plus request time.
                        if (consecutiveNotFound > 8)
                            throw new HttpRequestException("Anfrage weiterhin nicht auffindbar (404). Header/Benutzer prüfen.");
                    }
                    else
                    {
                        consecutiveNotFound = 0;

                        // Terminal results end the wait: "rendered"; "sending" with a non-empty
                        // pdf_url; or "sent" or "failed". The caller must check status, because a
                        // "failed" result is also returned. Any other status keeps polling.
                        if (current.status == "rendered")
                            return current;

                        // optional: wenn bereits sending+pdf_url vorhanden (PDF-Service war schnell)
                        if (current.status == "sending" && !string.IsNullOrEmpty(current.pdf_url))
                            return current;

                        if (current.status is "sent" or "failed")
                            return current;
                    }
                }
                catch (TaskCanceledException) when (!cts.IsCancellationRequested)
                {
                    // einzelner Request Timeout -> weiter pollen
                }

                await Task.Delay(interval.Value, cts.Token);
            }
        }

        // Neue Variante inkl. optionalem typ-Filter
        public async Task<List<FireDB.Models.DokumentVorlageInfo>> ListVorlagenAsync(string? typ = null)
        {
            // A blank typ lists all templates. Otherwise it is escaped into the query, e.g. "a b"
            // becomes "dokumente/vorlagen?typ=a%20b".
            var url = string.IsNullOrWhiteSpace(typ)
                ? $"{BasePath}/vorlagen"
                : $"{BasePath}/vorlagen?typ={Uri.EscapeDataString(typ)}";

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            EnsureUserHeader(req);

            using var res = await _api.SendAsync(req);
            var body = await res.Content.ReadAsStringAsync();

            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"GET {url} failed: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");

            // A JSON null body becomes an empty list.
            return JsonSerializer.Deserialize<List<FireDB.Models.DokumentVorlageInfo>>(body, _json) ?? new();
        }

        // Alias, falls dein UI das noch nutzt
        public Task<List<FireDB.Models.DokumentVorlageInfo>> GetVorlagenAsync(string typ)
            => ListVorlagenAsync(typ);

        /// <summary>
        /// Sends multipart fields "typ", "version" and "file". The file part is labelled with the
        /// Word .docx media type whatever fileName says. The StreamContent wraps the caller's
        /// stream and is disposed with it, so that stream is disposed after the call.
        /// </summary>
        public async Task UploadVorlageAsync(string typ, int version, Stream fileStream, string fileName)
        {
            const string p = "dokumente/vorlagen/upload";

            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(typ), "typ");
            form.Add(new StringContent(version.ToString()), "version");

            using var fileContent = new StreamContent(fileStream);
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document");
            form.Add(fileContent, "file", fileName);

            using var req = new HttpRequestMessage(HttpMethod.Post, p) { Content = form };
            EnsureUserHeader(req);

            using var res = await _api.SendAsync(req);
            var body = await res.Content.ReadAsStringAsync();

            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"Upload fehlgeschlagen: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");
        }

        /// <summary>
        /// Same form as UploadVorlageAsync but without the version field, so the server picks the
        /// version. The caller's stream is likewise disposed afterwards.
        /// </summary>
        public async Task UploadVorlageAutoAsync(string typ, Stream fileStream, string fileName)
        {
            const string p = "dokumente/vorlagen/upload";

            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(typ), "typ");
            // KEINE version! Server wählt automatisch.

            using var fileContent = new StreamContent(fileStream);
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document");
            form.Add(fileContent, "file", fileName);

            using var req = new HttpRequestMessage(HttpMethod.Post, p) { Content = form };
            EnsureUserHeader(req);

            using var res = await _api.SendAsync(req);
            var body = await res.Content.ReadAsStringAsync();

            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"Upload fehlgeschlagen: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");
        }

        public async Task DeleteVorlageAsync(string vorlageId)
        {
            var url = $"{BasePath}/vorlagen/{Uri.EscapeDataString(vorlageId)}";
            using var req = new HttpRequestMessage(HttpMethod.Delete, url);
            EnsureUserHeader(req);

            using var res = await _api.SendAsync(req);
            var body = await res.Content.ReadAsStringAsync();

            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"DELETE {url} failed: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");
        }

        // ============================================================
        //  MAPPING / ATTRIBUTE CATALOG
        // ============================================================

        public async Task<AttributeCatalogResponseDto> GetAttributeCatalogAsync(CancellationToken ct = default)
        {
            var url = $"{BasePath}/attribute_catalog";

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            EnsureUserHeader(req);

            using var res = await _api.SendAsync(req, ct);
            if (!res.IsSuccessStatusCode)
            {
                var body = await ReadBodySafeAsync(res, ct);
                throw new HttpRequestException($"GET {url} failed: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");
            }

            // A JSON null body yields a default-constructed DTO instead of null.
            return await res.Content.ReadFromJsonAsync<AttributeCatalogResponseDto>(_json, ct) ?? new();
        }

        public async Task<List<MappingRuleDto>> GetMappingAsync(string typ, CancellationToken ct = default)
        {
            typ = (typ ?? "").Trim().ToLowerInvariant();
            // A blank typ returns an empty list before EnsureUserHeader, so no request or login
            // check happens.
            if (string.IsNullOrWhiteSpace(typ)) return new List<MappingRuleDto>();

            var url = $"{BasePath}/typen/{Uri.EscapeDataString(typ)}/mapping";

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            EnsureUserHeader(req);

            using var res = await _api.SendAsync(req, ct);
            var body = await ReadBodySafeAsync(res, ct);

            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"GET {url} failed: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");

            // The server wraps the rules in an object. A null body or null Rules gives an empty
            // list.
            var wrapped = JsonSerializer.Deserialize<MappingGetResponseDto>(body, _json);
            return wrapped?.Rules ?? new List<MappingRuleDto>();
        }

        public async Task SaveMappingAsync(string typ, List<MappingRuleDto> rules, CancellationToken ct = default)
        {
            typ = (typ ?? "").Trim().ToLowerInvariant();
            // Unlike GetMappingAsync, a blank typ is an error here, because a PUT needs a target.
            if (string.IsNullOrWhiteSpace(typ)) throw new ArgumentException("typ fehlt", nameof(typ));
            // A null list is sent as an empty rules array, so the PUT replaces the mapping with no
            // rules rather than failing.
            if (rules == null) rules = new List<MappingRuleDto>();

            var url = $"{BasePath}/typen/{Uri.EscapeDataString(typ)}/mapping";

            var payload = JsonSerializer.Serialize(new MappingPutRequestDto { Rules = rules }, _json);

            using var req = new HttpRequestMessage(HttpMethod.Put, url)
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json")
            };
            EnsureUserHeader(req);

            using var res = await _api.SendAsync(req, ct);
            var body = await ReadBodySafeAsync(res, ct);

            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"PUT {url} failed: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");
        }

        // ---------- Preview endpoint ----------
        public async Task<KontextPreviewResponseDto> PreviewKontextAsync(
            string typ,
            Dictionary<string, object?> overrides,
            CancellationToken ct = default)
        {
            typ = (typ ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(typ)) throw new ArgumentException("typ fehlt", nameof(typ));

            var url = $"{BasePath}/preview/{Uri.EscapeDataString(typ)}";

            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(new { overrides = overrides ?? new Dictionary<string, object?>() }, options: _json)
            };

            EnsureUserHeader(req);

            using var res = await _api.SendAsync(req, ct);
            var body = await ReadBodySafeAsync(res, ct);

            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"POST {url} failed: {(int)res.StatusCode} {res.ReasonPhrase}\n{body}");

            return JsonSerializer.Deserialize<KontextPreviewResponseDto>(body, _json) ?? new KontextPreviewResponseDto();
        }

        /// <summary>
        /// Response shape for the preview. Ctx starts as an empty dictionary, so a body without
        /// that property still yields a usable value.
        /// </summary>
        public class KontextPreviewResponseDto
        {
            public Dictionary<string, object?> Ctx { get; set; } = new();
        }

    }
}
