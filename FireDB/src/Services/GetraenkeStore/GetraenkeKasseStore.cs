/*
 * Client for the cash-box and member-account endpoints under getraenke/buchhaltung, sharing one
 * HttpClient and one set of JSON options set at construction. The reads (cash account, balance,
 * journal) and the bookings (cash deposit and withdrawal, member deposit, credit to a member) all
 * build a relative route, send the request and pass any non-success status to ToHttpEx, which
 * throws with the status and error body. Methods returning a DTO throw on a JSON null body, the
 * journal read returns an empty list instead, and the two member payment methods read no response
 * body and only check the status. EnsureMitgliedKontoAsync alone retries with GET when POST is
 * refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using FireDB.Models.GetraenkeModels;

namespace FireDB.Services.GetraenkeStore
{
    public sealed class GetraenkeKasseStore
    {
        private readonly HttpClient _api;
        private readonly JsonSerializerOptions _json;

        private const string BasePath = "getraenke/buchhaltung";

        public GetraenkeKasseStore(HttpClient api, JsonSerializerOptions json)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            // Null options fall back to the web defaults rather than throwing.
            _json = json ?? new JsonSerializerOptions(JsonSerializerDefaults.Web);
        }

        public async Task<GetraenkeKontoReadDto> GetOrCreateKasseAsync()
        {
            string url = $"{BasePath}/kasse";
            using var resp = await _api.GetAsync(url);
            if (!resp.IsSuccessStatusCode)
                throw await ToHttpEx("GET", url, resp);

            var dto = await resp.Content.ReadFromJsonAsync<GetraenkeKontoReadDto>(_json);
            if (dto == null) throw new HttpRequestException("Leere Antwort vom Server (kasse).");
            return dto;
        }

        public async Task<GetraenkeSaldoReadDto> GetSaldoAsync(string kontoId)
        {
            if (string.IsNullOrWhiteSpace(kontoId))
                throw new ArgumentException("kontoId ist leer.", nameof(kontoId));

            string url = $"{BasePath}/konten/{Uri.EscapeDataString(kontoId)}/saldo";
            using var resp = await _api.GetAsync(url);
            if (!resp.IsSuccessStatusCode)
                throw await ToHttpEx("GET", url, resp);

            var dto = await resp.Content.ReadFromJsonAsync<GetraenkeSaldoReadDto>(_json);
            if (dto == null) throw new HttpRequestException("Leere Antwort vom Server (saldo).");
            return dto;
        }

        public async Task<List<GetraenkeJournalZeileReadDto>> GetKontoJournalAsync(
            string kontoId,
            DateTime? dateFrom = null,
            DateTime? dateTo = null,
            string? typ = null)
        {
            if (string.IsNullOrWhiteSpace(kontoId))
                throw new ArgumentException("kontoId ist leer.", nameof(kontoId));

            var qs = new List<string>();
            // Each filter is added only when given; dates go out as calendar days via FormatDate,
            // and a blank typ counts as absent.
            if (dateFrom.HasValue) qs.Add("date_from=" + Uri.EscapeDataString(FormatDate(dateFrom.Value)));
            if (dateTo.HasValue) qs.Add("date_to=" + Uri.EscapeDataString(FormatDate(dateTo.Value)));
            if (!string.IsNullOrWhiteSpace(typ)) qs.Add("typ=" + Uri.EscapeDataString(typ));

            string url = $"{BasePath}/konten/{Uri.EscapeDataString(kontoId)}/journal";
            // The '?' is added only when at least one filter exists, e.g. typ "Einzahlung" alone
            // gives .../journal?typ=Einzahlung.
            if (qs.Count > 0) url += "?" + string.Join("&", qs);

            using var resp = await _api.GetAsync(url);
            if (!resp.IsSuccessStatusCode)
                throw await ToHttpEx("GET", url, resp);

            var list = await resp.Content.ReadFromJsonAsync<List<GetraenkeJournalZeileReadDto>>(_json);
            // A JSON null becomes an empty list, so callers need no null check.
            return list ?? new List<GetraenkeJournalZeileReadDto>();
        }

        public async Task<GetraenkeJournalDetailReadDto> KasseEinzahlungAsync(decimal amountEur, string? beschreibung)
        {
            string url = $"{BasePath}/kasse/einzahlung";

            // The description is trimmed and a blank one is sent as null, e.g. "  Wechselgeld "
            // becomes "Wechselgeld" and "   " becomes null.
            var dto = new GetraenkeKasseBuchungCreateDto
            {
                AmountEur = amountEur,
                Beschreibung = string.IsNullOrWhiteSpace(beschreibung) ? null : beschreibung.Trim()
            };

            using var resp = await _api.PostAsJsonAsync(url, dto, _json);
            if (!resp.IsSuccessStatusCode)
                throw await ToHttpEx("POST", url, resp);

            var detail = await resp.Content.ReadFromJsonAsync<GetraenkeJournalDetailReadDto>(_json);
            if (detail == null) throw new HttpRequestException("Leere Antwort vom Server (Einzahlung).");
            return detail;
        }

        public async Task<GetraenkeJournalDetailReadDto> KasseEntnahmeAsync(decimal amountEur, string? beschreibung)
        {
            string url = $"{BasePath}/kasse/entnahme";

            // Same payload as KasseEinzahlungAsync; only the entnahme route differs between the
            // two.
            var dto = new GetraenkeKasseBuchungCreateDto
            {
                AmountEur = amountEur,
                Beschreibung = string.IsNullOrWhiteSpace(beschreibung) ? null : beschreibung.Trim()
            };

            using var resp = await _api.PostAsJsonAsync(url, dto, _json);
            if (!resp.IsSuccessStatusCode)
                throw await ToHttpEx("POST", url, resp);

            var detail = await resp.Content.ReadFromJsonAsync<GetraenkeJournalDetailReadDto>(_json);
            if (detail == null) throw new HttpRequestException("Leere Antwort vom Server (Entnahme).");
            return detail;
        }

        private static async Task<HttpRequestException> ToHttpEx(string verb, string url, HttpResponseMessage resp)
        {
            string body = "";
            try { body = await resp.Content.ReadAsStringAsync(); } catch { }
            return new HttpRequestException(
                $"{verb} {url} -> {(int)resp.StatusCode} {resp.ReasonPhrase}" +
                (string.IsNullOrWhiteSpace(body) ? "" : $" | Body: {body}"));
        }


        public async Task<GetraenkeKontoReadDto> EnsureMitgliedKontoAsync(string mitgliedId, string? mitgliedName = null)
        {
            if (string.IsNullOrWhiteSpace(mitgliedId))
                throw new ArgumentException("mitgliedId ist leer.", nameof(mitgliedId));

            // The optional name is appended as a query parameter only when it is not blank,
            // escaped so spaces or '&' cannot break the query.
            string url = $"{BasePath}/konten/ensure_mitglied/{Uri.EscapeDataString(mitgliedId)}";
            if (!string.IsNullOrWhiteSpace(mitgliedName))
                url += "?name=" + Uri.EscapeDataString(mitgliedName);

            HttpResponseMessage resp;
            try
            {
                // POST comes first; if the server answers 405 Method Not Allowed, the same URL,
                // name included, is retried with GET, and the status of that second response is
                // the one checked below.
                resp = await _api.PostAsync(url, content: null);
                if (resp.StatusCode == HttpStatusCode.MethodNotAllowed)
                    resp = await _api.GetAsync(url);
            }
            catch (Exception ex)
            {
                // Transport failures from either attempt, including connection errors and
                // timeouts, are rethrown as HttpRequestException with the original as inner
                // exception, so callers only need to catch one type.
                throw new HttpRequestException("EnsureMitgliedKonto fehlgeschlagen: " + ex.Message, ex);
            }

            if (!resp.IsSuccessStatusCode)
                throw await ToHttpEx("ENSURE", url, resp);

            var dto = await resp.Content.ReadFromJsonAsync<GetraenkeKontoReadDto>(_json);
            if (dto == null) throw new HttpRequestException("Leere Antwort vom Server (ensure_mitglied).");
            return dto;
        }

        public async Task EinzahlungAufKontoAsync(string mitgliedId, decimal betragEur, string betreff)
        {
            string url = $"{BasePath}/kasse/einzahlung_mitglied";
            // Anonymous payload with snake_case property names; the response body is not read, so
            // success means only a 2xx status.
            var payload = new { mitglied_id = mitgliedId, betrag_eur = betragEur, betreff = betreff };

            using var resp = await _api.PostAsJsonAsync(url, payload, _json);
            if (!resp.IsSuccessStatusCode)
                throw await ToHttpEx("POST", url, resp);
        }

        public async Task GuthabenAnMitgliedAsync(string mitgliedId, decimal betragEur, string betreff)
        {
            string url = $"{BasePath}/kasse/guthaben_an_mitglied";
            // Same payload shape as EinzahlungAufKontoAsync, sent to the guthaben_an_mitglied
            // route; again only the status is checked.
            var payload = new { mitglied_id = mitgliedId, betrag_eur = betragEur, betreff = betreff };

            using var resp = await _api.PostAsJsonAsync(url, payload, _json);
            if (!resp.IsSuccessStatusCode)
                throw await ToHttpEx("POST", url, resp);
        }


        /// <summary>
        /// Culture-invariant year-month-day text; any time of day in the DateTime is dropped.
        /// </summary>
        internal static string FormatDate(DateTime dt)
            => dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
