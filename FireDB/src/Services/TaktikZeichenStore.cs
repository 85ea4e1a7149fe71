/*
 * Wraps the server's taktikzeichen endpoints in typed calls to list, read, create, update and
 * delete signs and to upload a PNG image for one. Every method sends a relative URL through the
 * injected HttpClient, so that client needs a BaseAddress. Each non-success status becomes a plain
 * Exception carrying the status code.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using FireDB.Models;

namespace FireDB.Services;

public sealed class TaktikZeichenStore
{
    private readonly HttpClient _http;

    public TaktikZeichenStore(HttpClient http)
    {
        _http = http;
    }

    public async Task<List<TaktikZeichenListItemDto>> ListAsync(string? q = null)
    {
        // With a query the text is escaped into the q parameter, so "LF 20" becomes
        // taktikzeichen?q=LF%2020.
        var url = string.IsNullOrWhiteSpace(q)
            ? "taktikzeichen"
            : $"taktikzeichen?q={Uri.EscapeDataString(q)}";

        var resp = await _http.GetAsync(url);
        // List and detail failures report only the reason phrase; the write methods below put the
        // response body in the message instead.
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"Liste fehlgeschlagen: {(int)resp.StatusCode} {resp.ReasonPhrase}");

        // A JSON null body comes back as an empty list, not null.
        return await resp.Content.ReadFromJsonAsync<List<TaktikZeichenListItemDto>>()
               ?? new List<TaktikZeichenListItemDto>();
    }

    public async Task<TaktikZeichenDetailDto> GetAsync(Guid zeichenId)
    {
        var resp = await _http.GetAsync($"taktikzeichen/{zeichenId}");
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"Laden fehlgeschlagen: {(int)resp.StatusCode} {resp.ReasonPhrase}");

        return (await resp.Content.ReadFromJsonAsync<TaktikZeichenDetailDto>())!;
    }

    public async Task<TaktikZeichenDetailDto> CreateAsync(TaktikZeichenCreateDto dto)
    {
        var resp = await _http.PostAsJsonAsync("taktikzeichen", dto);
        if (!resp.IsSuccessStatusCode)
        {
            // The body is read before throwing so whatever the server returned ends up in the
            // exception text.
            var body = await resp.Content.ReadAsStringAsync();
            throw new Exception($"Create fehlgeschlagen: {(int)resp.StatusCode} {body}");
        }

        return (await resp.Content.ReadFromJsonAsync<TaktikZeichenDetailDto>())!;
    }

    public async Task<TaktikZeichenDetailDto> UpdateAsync(Guid zeichenId, TaktikZeichenUpdateDto dto)
    {
        var resp = await _http.PutAsJsonAsync($"taktikzeichen/{zeichenId}", dto);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new Exception($"Update fehlgeschlagen: {(int)resp.StatusCode} {body}");
        }

        return (await resp.Content.ReadFromJsonAsync<TaktikZeichenDetailDto>())!;
    }

    public async Task DeleteAsync(Guid zeichenId)
    {
        var resp = await _http.DeleteAsync($"taktikzeichen/{zeichenId}");
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new Exception($"Delete fehlgeschlagen: {(int)resp.StatusCode} {body}");
        }
    }

    // ohne fahrzeugId
    public Task UploadPngAsync(Guid zeichenId, byte[] pngBytes) =>
        UploadPngAsync(zeichenId, pngBytes, null);

    // optional mit fahrzeugId
    public async Task UploadPngAsync(Guid zeichenId, byte[] pngBytes, Guid? fahrzeugId)
    {
        // Disposing the multipart content also disposes the parts added to it, including the image
        // bytes.
        using var content = new MultipartFormDataContent();

        // The two-argument overload passes null, so the fahrzeug_id form field is only present
        // when a vehicle id is given.
        if (fahrzeugId.HasValue)
            content.Add(new StringContent(fahrzeugId.Value.ToString()), "fahrzeug_id");

        var fileContent = new ByteArrayContent(pngBytes);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");

        // The image goes in the form field "file" with the file name "<zeichenId>.png" and content
        // type image/png.
        content.Add(fileContent, "file", $"{zeichenId}.png");

        var resp = await _http.PostAsync($"taktikzeichen/{zeichenId}/upload_png", content);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new Exception($"PNG Upload fehlgeschlagen: {(int)resp.StatusCode} {body}");
        }
    }
}
