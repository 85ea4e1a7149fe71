/*
 * Wraps the drinks bookkeeping endpoints of the backend in typed async calls over one HttpClient
 * and one set of JSON options, both fixed at construction. Every method follows the same path:
 * check string arguments, build a relative route with escaped path segments and optional query
 * parameters, send the request, turn any non-success status into an HttpRequestException via
 * ToHttpEx, then deserialize the response. Single-object reads and bookings throw when the server
 * answers with a JSON null. The journal list instead falls back to an empty list. The class holds
 * no mutable state between calls.
 */
using System.Globalization;
using System.Net.Http.Json;
using FireDB.Models.GetraenkeModels;

namespace FireDB.Services.GetraenkeStore
{
    /// <summary>
    /// API-Client für Getränke-Buchhaltung:
    /// - Kasse (Pseudo-Konto) lesen/anlegen
    /// - Kasse-Opening buchen
    /// - Konto anlegen & Saldo lesen
    /// - Journal (Konto + Detail)
    /// - Verbrauch, Einzahlung und Rechnung buchen
    /// </summary>
    public sealed class GetraenkeBuchhaltungStore
    {
        /// <summary>
        /// Shared client; every route below is relative, so the client's base address decides which
        /// server and path prefix each call reaches.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Serializer options used both for request bodies and for reading responses, so they
        /// decide how DTO property names map to JSON fields.
        /// </summary>
        private readonly System.Text.Json.JsonSerializerOptions _json;

        /// <summary>
        /// Both dependencies are mandatory: a null client or null options fails here at
        /// construction instead of on the first request.
        /// </summary>
        public GetraenkeBuchhaltungStore(HttpClient http, System.Text.Json.JsonSerializerOptions json)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
            _json = json ?? throw new ArgumentNullException(nameof(json));
        }

        // ---------------------------------------------------------------------
        // Kasse
        // ---------------------------------------------------------------------

        /// <summary>
        /// Liest (und ggf. erstellt) das Kassen-Pseudo-Konto.
        /// Route: GET api/getraenke/buchhaltung/kasse
        /// </summary>
        public async Task<GetraenkeKontoReadDto> GetOrCreateKasseAsync()
        {
            const string uri = "getraenke/buchhaltung/kasse";
            // The using declaration disposes the response when the method ends, after the body has
            // been read.
            using var resp = await _http.GetAsync(uri).ConfigureAwait(false);
            // A non-success status never reaches deserialization; ToHttpEx reads the error body,
            // and the thrown exception carries verb, route, status code and that body.
            if (!resp.IsSuccessStatusCode)
                throw await ToHttpEx("GET", uri, resp).ConfigureAwait(false);

            // A body that deserializes to null (a JSON null) is treated as a failure, so callers
            // get either an account object or an exception.
            return await resp.Content.ReadFromJsonAsync<GetraenkeKontoReadDto>(_json).ConfigureAwait(false)
                   ?? throw new HttpRequestException("Leere Antwort vom Server (kasse).");
        }

        /// <summary>
        /// Posts the opening balance for the cash account to kasse/init and returns the resulting
        /// journal entry with its lines; the amount is passed on as given.
        /// </summary>
        public async Task<GetraenkeJournalDetailReadDto> EnsureKasseOpeningAsync(decimal openingBalanceEur)
        {
            const string uri = "getraenke/buchhaltung/kasse/init";

            var dto = new GetraenkeKasseInitRequestDto { OpeningBalanceEur = openingBalanceEur };
            using var resp = await _http.PostAsJsonAsync(uri, dto, _json).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw await ToHttpEx("POST", uri, resp).ConfigureAwait(false);

            return await resp.Content.ReadFromJsonAsync<GetraenkeJournalDetailReadDto>(_json).ConfigureAwait(false)
                   ?? throw new HttpRequestException("Leere Antwort vom Server (kasse/init).");
        }

        // ---------------------------------------------------------------------
        // Konten
        // ---------------------------------------------------------------------

        /// <summary>
        /// Legt das Mitglieds-Konto an und liefert es zurück.
        /// mitgliedId ist String!
        /// Route: POST api/getraenke/buchhaltung/konten/ensure_mitglied/{mitgliedId}
        /// </summary>
        public async Task<GetraenkeKontoReadDto> EnsureMitgliedKontoAsync(string mitgliedId)
        {
            // Blank or whitespace-only ids are rejected before any request, since an empty path
            // segment would produce a different route.
            if (string.IsNullOrWhiteSpace(mitgliedId))
                throw new ArgumentException("mitgliedId darf nicht leer sein.", nameof(mitgliedId));

            // The id is escaped as a single path segment, so characters such as '/' or a space
            // become %2F and %20 instead of changing the route.
            var uri = $"getraenke/buchhaltung/konten/ensure_mitglied/{Uri.EscapeDataString(mitgliedId)}";
            // POST without a body: the member id in the path is the whole input of the request.
            using var resp = await _http.PostAsync(uri, content: null).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw await ToHttpEx("POST", uri, resp).ConfigureAwait(false);

            return await resp.Content.ReadFromJsonAsync<GetraenkeKontoReadDto>(_json).ConfigureAwait(false)
                   ?? throw new HttpRequestException("Leere Antwort vom Server (ensure_mitglied).");
        }

        /// <summary>
        /// Liest den Saldo eines Kontos.
        /// Route: GET api/getraenke/buchhaltung/konten/{kontoId}/saldo
        /// </summary>
        public async Task<GetraenkeSaldoReadDto> GetSaldoAsync(string kontoId)
        {
            if (string.IsNullOrWhiteSpace(kontoId))
                throw new ArgumentException("kontoId darf nicht leer sein.", nameof(kontoId));

            var uri = $"getraenke/buchhaltung/konten/{Uri.EscapeDataString(kontoId)}/saldo";
            using var resp = await _http.GetAsync(uri).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw await ToHttpEx("GET", uri, resp).ConfigureAwait(false);

            // Same null rule as the cash account read: a JSON null body throws instead of
            // returning an empty balance.
            return await resp.Content.ReadFromJsonAsync<GetraenkeSaldoReadDto>(_json).ConfigureAwait(false)
                   ?? throw new HttpRequestException("Leere Antwort vom Server (saldo).");
        }

        /// <summary>
        /// Konto-Journal (Timeline).
        /// Route: GET api/getraenke/buchhaltung/konten/{kontoId}/journal?date_from=...&date_to=...&typ=...&artikel_id=...
        /// </summary>
        public async Task<List<GetraenkeJournalZeileReadDto>> GetJournalAsync(
            string kontoId,
            DateTime? dateFrom = null,
            DateTime? dateTo = null,
            string? typ = null,
            string? artikelId = null)
        {
            if (string.IsNullOrWhiteSpace(kontoId))
                throw new ArgumentException("kontoId darf nicht leer sein.", nameof(kontoId));

            // Query parameters are collected only for filters actually given; with no filters the
            // route carries no '?' at all.
            var qs = new List<string>();
            // Dates go out through FormatDate as yyyy-MM-dd, so only the calendar day of each
            // bound is sent and any time of day is dropped.
            if (dateFrom is not null) qs.Add("date_from=" + Uri.EscapeDataString(FormatDate(dateFrom.Value)));
            if (dateTo is not null) qs.Add("date_to=" + Uri.EscapeDataString(FormatDate(dateTo.Value)));
            // Blank typ or artikelId strings count as not given, so an empty text does not send an
            // empty filter.
            if (!string.IsNullOrWhiteSpace(typ)) qs.Add("typ=" + Uri.EscapeDataString(typ));
            if (!string.IsNullOrWhiteSpace(artikelId)) qs.Add("artikel_id=" + Uri.EscapeDataString(artikelId));

            // Example: kontoId "K1", typ "Bier" and everything else null gives
            // getraenke/buchhaltung/konten/K1/journal?typ=Bier; with two filters they are joined
            // by '&'.
            var uri = $"getraenke/buchhaltung/konten/{Uri.EscapeDataString(kontoId)}/journal" +
                      (qs.Count == 0 ? "" : "?" + string.Join("&", qs));

            using var resp = await _http.GetAsync(uri).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw await ToHttpEx("GET", uri, resp).ConfigureAwait(false);

            // A JSON null body yields an empty list instead of an exception, so callers can
            // iterate the result without a null check.
            return await resp.Content
                .ReadFromJsonAsync<List<GetraenkeJournalZeileReadDto>>(_json)
                .ConfigureAwait(false) ?? new();
        }

        /// <summary>
        /// Journal-Detail (Kopf + alle Zeilen).
        /// Route: GET api/getraenke/buchhaltung/journal/{journalId}
        /// </summary>
        public async Task<GetraenkeJournalDetailReadDto> GetJournalDetailAsync(string journalId)
        {
            if (string.IsNullOrWhiteSpace(journalId))
                throw new ArgumentException("journalId darf nicht leer sein.", nameof(journalId));

            var uri = $"getraenke/buchhaltung/journal/{Uri.EscapeDataString(journalId)}";
            using var resp = await _http.GetAsync(uri).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw await ToHttpEx("GET", uri, resp).ConfigureAwait(false);

            // Unlike the journal list, a JSON null here throws rather than returning an empty
            // detail.
            return await resp.Content.ReadFromJsonAsync<GetraenkeJournalDetailReadDto>(_json).ConfigureAwait(false)
                   ?? throw new HttpRequestException("Leere Antwort vom Server (journal detail).");
        }

        // ---------------------------------------------------------------------
        // Buchungen
        // ---------------------------------------------------------------------

        /// <summary>
        /// Bucht Verbrauch (Mitglied soll, Kasse haben). Backend legt journal+entries an.
        /// Route: POST api/getraenke/buchhaltung/verbrauch
        /// </summary>
        public async Task<GetraenkeJournalDetailReadDto> BucheVerbrauchAsync(GetraenkeVerbrauchBuchungCreateDto dto)
        {
            if (dto == null) throw new ArgumentNullException(nameof(dto));

            const string uri = "getraenke/buchhaltung/verbrauch";

            // The body is built by hand as a dictionary with snake_case keys instead of
            // serializing the dto, so the wire field names do not depend on the property naming
            // policy in _json.
            var body = new Dictionary<string, object?>
            {
                ["mitglied_id"] = dto.MitgliedId,
                ["getraenke_artikel_id"] = dto.GetraenkeArtikelId,
                ["menge"] = dto.Menge,
                ["vk_preis_eur"] = dto.VkPreisEur,
                ["verbrauch_datum"] = dto.VerbrauchDatum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["beschreibung"] = dto.Beschreibung
            };

            using var resp = await _http.PostAsJsonAsync(uri, body, _json).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw await ToHttpEx("POST", uri, resp).ConfigureAwait(false);

            return await resp.Content.ReadFromJsonAsync<GetraenkeJournalDetailReadDto>(_json).ConfigureAwait(false)
                   ?? throw new HttpRequestException("Leere Antwort vom Server (verbrauch).");
        }

        /// <summary>
        /// Unlike the consumption booking, the deposit dto is serialized as is, so its field names
        /// on the wire come from _json together with any attributes on the dto type.
        /// </summary>
        public async Task<GetraenkeJournalDetailReadDto> BucheEinzahlungAsync(GetraenkeEinzahlungCreateDto dto)
        {
            if (dto == null) throw new ArgumentNullException(nameof(dto));

            const string uri = "getraenke/buchhaltung/einzahlung";

            using var resp = await _http.PostAsJsonAsync(uri, dto, _json).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw await ToHttpEx("POST", uri, resp).ConfigureAwait(false);

            return await resp.Content.ReadFromJsonAsync<GetraenkeJournalDetailReadDto>(_json).ConfigureAwait(false)
                   ?? throw new HttpRequestException("Leere Antwort vom Server (einzahlung).");
        }

        /// <summary>
        /// Bucht automatisch alle offenen Positionen einer Rechnung.
        /// Route: POST api/getraenke/buchhaltung/rechnung_buchen/{rechnungId}
        /// </summary>
        public async Task<GetraenkeJournalDetailReadDto> BucheRechnungAsync(string rechnungId)
        {
            if (string.IsNullOrWhiteSpace(rechnungId))
                throw new ArgumentException("rechnungId darf nicht leer sein.", nameof(rechnungId));

            var uri = $"getraenke/buchhaltung/rechnung_buchen/{Uri.EscapeDataString(rechnungId)}";

            // POST without a body: the invoice id in the path is the whole request, and the
            // booking comes back as one journal detail.
            using var resp = await _http.PostAsync(uri, content: null).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw await ToHttpEx("POST", uri, resp).ConfigureAwait(false);

            return await resp.Content.ReadFromJsonAsync<GetraenkeJournalDetailReadDto>(_json).ConfigureAwait(false)
                   ?? throw new HttpRequestException("Leere Antwort vom Server (rechnung_buchen).");
        }

        // ---------------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------------

        private static async Task<HttpRequestException> ToHttpEx(string verb, string uri, HttpResponseMessage resp)
        {
            // Starts empty so that an error body that cannot be read still leaves a usable
            // message.
            string body = "";
            // Any exception while reading the error body is swallowed, so the caller still gets
            // the status-based exception rather than a read error.
            try { body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false); } catch { /* ignore */ }

            // Example: a 404 with body "not found" becomes "GET getraenke/buchhaltung/journal/7 ->
            // 404 Not Found | Body: not found"; a blank body leaves out the Body part.
            return new HttpRequestException(
                $"{verb} {uri} -> {(int)resp.StatusCode} {resp.ReasonPhrase}" +
                (string.IsNullOrWhiteSpace(body) ? "" : $" | Body: {body}"));
        }

        /// <summary>
        /// Shared date text for query parameters: culture-invariant year-month-day with the time of
        /// day dropped; internal so other types in the assembly can reuse it.
        /// </summary>
        internal static string FormatDate(DateTime dt)
            => dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
