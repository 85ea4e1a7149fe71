/*
 * Requests drink accounting balance data from the server, either as JSON deserialized into a
 * response DTO or as a PDF returned as raw bytes. Both calls POST the request DTO serialized with
 * the shared _json options. On failure they throw an Exception containing the status code and the
 * response body.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using FireDB.Models.GetraenkeModels;

namespace FireDB.Services.GetraenkeStore;

public sealed class GetraenkeBilanzStore
{
    private readonly HttpClient _http;

    private const string PathBilanzJson = "/getraenke/buchhaltung/bilanz";

    private const string PathBilanzPdf = "/getraenke/buchhaltung/bilanz/pdf";

    public GetraenkeBilanzStore(HttpClient httpClient)
    {
        // A null client fails at construction rather than on the first request.
        _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    // Einheitliche JSON-Optionen
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    public async Task<GetraenkeBilanzResponseDto> GetBilanzAsync(GetraenkeBilanzRequestDto req)
    {
        if (req is null) throw new ArgumentNullException(nameof(req));

        using var resp = await _http.PostAsJsonAsync(PathBilanzJson, req, _json);
        // The body is read before the status check so the same text serves both as error detail
        // and as deserialization input.
        var content = await resp.Content.ReadAsStringAsync();

        if (!resp.IsSuccessStatusCode)
            throw new Exception($"Bilanz fehlgeschlagen ({(int)resp.StatusCode}): {content}");

        // A JSON null body yields a default DTO; an empty or malformed body makes Deserialize
        // throw a JsonException.
        return JsonSerializer.Deserialize<GetraenkeBilanzResponseDto>(content, _json)
               ?? new GetraenkeBilanzResponseDto();
    }

    public async Task<byte[]> CreateBilanzPdfAsync(BilanzPdfRequestDto req)
    {
        if (req is null)
            throw new ArgumentNullException(nameof(req));

        // 🔒 Explizit kanonische JSON-Serialisierung
        var json = System.Text.Json.JsonSerializer.Serialize(req, _json);

        // Sends the pre-serialized JSON as UTF-8 application/json; the content and the response
        // are disposed when the method ends.
        using var content = new System.Net.Http.StringContent(
            json,
            System.Text.Encoding.UTF8,
            "application/json"
        );

        using var resp = await _http.PostAsync(
            PathBilanzPdf,
            content
        );

        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            throw new Exception($"PDF-Export fehlgeschlagen ({(int)resp.StatusCode}): {err}");
        }

        return await resp.Content.ReadAsByteArrayAsync();
    }
}
