/*
 * Exposes the koatex_doku API through the string-id data store interface, plus per-Einsatz lists
 * and a PDF export. Each access to Api asks the factory for a client named "Api". No JSON options
 * are passed, so the web defaults of System.Net.Http.Json apply. Non-2xx responses throw
 * HttpRequestException: from EnsureSuccessStatusCode, from GetFromJsonAsync, or from explicit
 * checks whose message carries the status code and reason phrase.
 */
using System.Net.Http.Json;
using FireDB.Models;

namespace FireDB.Services
{
    public class KoAtExDokuStore : IDataStoreStringId<KoAtExDokuReadDto, KoAtExDokuCreateDto, KoAtExDokuUpdateDto>
    {
        private readonly IHttpClientFactory _httpFactory;
        public KoAtExDokuStore(IHttpClientFactory httpFactory) => _httpFactory = httpFactory;

        /// <summary>
        /// Each read of this property creates a new client from the factory; every method here
        /// reads it exactly once per call.
        /// </summary>
        private HttpClient Api => _httpFactory.CreateClient("Api");

        // GET /koatex_doku
        public async Task<IEnumerable<KoAtExDokuReadDto>> GetAllAsync()
        {
            var resp = await Api.GetAsync("koatex_doku");
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"GET /koatex_doku failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");

            // A JSON null body becomes an empty sequence instead of null.
            var data = await resp.Content.ReadFromJsonAsync<IEnumerable<KoAtExDokuReadDto>>();
            return data ?? Enumerable.Empty<KoAtExDokuReadDto>();
        }

        // GET /koatex_doku/{id}
        public async Task<KoAtExDokuReadDto> GetByIdAsync(string id)
        {
            return await Api.GetFromJsonAsync<KoAtExDokuReadDto>($"koatex_doku/{id}")!;
        }

        // GET /koatex_doku/{id}
        public async Task<KoAtExDokuReadDto> GetAsync(string id)
        {
            // Sends the same request as GetByIdAsync and behaves identically.
            return await Api.GetFromJsonAsync<KoAtExDokuReadDto>($"koatex_doku/{id}")!;
        }

        // POST /koatex_doku
        public async Task<KoAtExDokuReadDto> CreateAsync(KoAtExDokuCreateDto dto)
        {
            var resp = await Api.PostAsJsonAsync("koatex_doku", dto);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<KoAtExDokuReadDto>()!;
        }

        // PUT /koatex_doku/{id}
        public async Task<KoAtExDokuReadDto> UpdateAsync(string id, KoAtExDokuUpdateDto dto)
        {
            var resp = await Api.PutAsJsonAsync($"koatex_doku/{id}", dto);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<KoAtExDokuReadDto>()!;
        }

        public Task<bool> DeleteAsync(string id) => Task.FromResult(false);

        // GET /koatex_doku/per_einsatz
        public async Task<List<KoAtExPerEinsatzListDto>> GetEinsaetzeAsync()
        {
            var resp = await Api.GetAsync("koatex_doku/per_einsatz");
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"GET /koatex_doku/per_einsatz failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");
            return await resp.Content.ReadFromJsonAsync<List<KoAtExPerEinsatzListDto>>() ?? new List<KoAtExPerEinsatzListDto>();
        }

        // GET /koatex_doku/per_einsatz/{einsatz_id}/teilnehmer
        public async Task<List<KoAtExPerEinsatzTeilnehmerDto>> GetTeilnehmerByEinsatzAsync(string einsatzId)
        {
            // A null or blank id returns an empty list without sending any request.
            if (string.IsNullOrWhiteSpace(einsatzId))
                return new List<KoAtExPerEinsatzTeilnehmerDto>();

            var resp = await Api.GetAsync($"koatex_doku/per_einsatz/{Uri.EscapeDataString(einsatzId)}/teilnehmer");
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"GET /koatex_doku/per_einsatz/{{id}}/teilnehmer failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");
            return await resp.Content.ReadFromJsonAsync<List<KoAtExPerEinsatzTeilnehmerDto>>() ?? new List<KoAtExPerEinsatzTeilnehmerDto>();
        }


// GET /koatex_doku/export/pdf/by_einsatz?einsatz_id={id}
// Liefert die erzeugte PDF (Bytes) + Dateiname aus Content-Disposition.
public async Task<DownloadedFileDto> DownloadPerEinsatzPdfAsync(string einsatzId)
{
    // Unlike the participant lookup, a blank id is rejected with ArgumentException before any
    // request is made.
    if (string.IsNullOrWhiteSpace(einsatzId))
        throw new ArgumentException("einsatzId fehlt.", nameof(einsatzId));

    // ResponseHeadersRead lets the call return once the headers arrive. The body is then read
    // fully into memory, and the using disposes the response when the method returns.
    using var resp = await Api.GetAsync(
        $"koatex_doku/export/pdf/by_einsatz?einsatz_id={Uri.EscapeDataString(einsatzId)}",
        HttpCompletionOption.ResponseHeadersRead);

    resp.EnsureSuccessStatusCode();

    var bytes = await resp.Content.ReadAsByteArrayAsync();

    // Dateiname: bevorzugt FileNameStar, sonst FileName
    var fileName =
        resp.Content.Headers.ContentDisposition?.FileNameStar?.Trim('"')
        ?? resp.Content.Headers.ContentDisposition?.FileName?.Trim('"')
        ?? $"KoAtEx_Einsatz_{einsatzId}.pdf";

    // Falls back to application/pdf when the response carries no Content-Type.
    var contentType = resp.Content.Headers.ContentType?.MediaType ?? "application/pdf";

    return new DownloadedFileDto
    {
        FileName = fileName,
        Bytes = bytes,
        ContentType = contentType
    };
}

    }
}
