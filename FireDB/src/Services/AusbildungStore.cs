using FireDB.Models;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace FireDB.Services;

/// <summary>
/// Training material store: a folder tree with files (list a folder's content, new folder,
/// upload, download).
/// </summary>
public sealed class AusbildungStore
{
    private const string BasePath = "ausbildung";
    private readonly HttpClient _api;
    private readonly JsonSerializerOptions _json;

    public AusbildungStore(HttpClient api, JsonSerializerOptions json)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        // A null options argument falls back to the web defaults: camelCase names and
        // case-insensitive reading.
        _json = json ?? new JsonSerializerOptions(JsonSerializerDefaults.Web);
    }

    /// <summary>
    /// Subfolders, files and breadcrumbs of a folder; a null id lists the root.
    /// </summary>
    public async Task<AusbildungOrdnerInhaltDto> GetInhaltAsync(string? ordnerId)
    {
        // A blank or whitespace id leaves the query out entirely rather than sending an empty
        // ordner_id. Escaping keeps the id as one query value.
        var url = string.IsNullOrWhiteSpace(ordnerId)
            ? BasePath + "/inhalt"
            : BasePath + "/inhalt?ordner_id=" + Uri.EscapeDataString(ordnerId);
        using var response = await _api.GetAsync(url);
        await EnsureSuccessAsync(response);
        // A JSON null body gives an empty content object, never null.
        return await response.Content.ReadFromJsonAsync<AusbildungOrdnerInhaltDto>(_json) ?? new AusbildungOrdnerInhaltDto();
    }

    public async Task<AusbildungOrdnerReadDto> CreateOrdnerAsync(AusbildungOrdnerCreateDto dto)
    {
        using var response = await _api.PostAsJsonAsync(BasePath + "/ordner", dto, _json);
        await EnsureSuccessAsync(response);
        return (await response.Content.ReadFromJsonAsync<AusbildungOrdnerReadDto>(_json))!;
    }

    /// <summary>
    /// Uploads a file into the folder (root when null) as multipart field "file".
    /// </summary>
    public async Task<AusbildungDateiReadDto> UploadDateiAsync(string? ordnerId, Stream stream, string fileName, string? contentType)
    {
        using var content = new MultipartFormDataContent();
        var file = new StreamContent(stream);
        // A blank content type is sent as application/octet-stream.
        file.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
        content.Add(file, "file", fileName);
        // The folder field is added only for a non-blank id, so a root upload carries no ordner_id
        // at all.
        if (!string.IsNullOrWhiteSpace(ordnerId))
            content.Add(new StringContent(ordnerId), "ordner_id");

        using var response = await _api.PostAsync(BasePath + "/dateien", content);
        await EnsureSuccessAsync(response);
        return (await response.Content.ReadFromJsonAsync<AusbildungDateiReadDto>(_json))!;
    }

    public Uri GetDownloadUri(AusbildungDateiReadDto datei)
    {
        // A server-given download_url is taken relative to the base address, like the media store.
        var relative = string.IsNullOrWhiteSpace(datei.download_url)
            ? BasePath + "/dateien/" + Uri.EscapeDataString(datei.datei_id) + "/download"
            : datei.download_url.TrimStart('/');
        return new Uri(_api.BaseAddress!, relative);
    }

    public async Task<string> DownloadToTempAsync(AusbildungDateiReadDto datei)
    {
        // With ResponseHeadersRead the call returns after the headers, so the body is streamed to
        // disk and not buffered in memory first.
        using var response = await _api.GetAsync(GetDownloadUri(datei), HttpCompletionOption.ResponseHeadersRead);
        await EnsureSuccessAsync(response);

        var invalid = Path.GetInvalidFileNameChars();
        var name = string.IsNullOrWhiteSpace(datei.original_filename) ? datei.name : datei.original_filename;
        // Each invalid file-name character becomes '_'; for example, "a/b.pdf" becomes "a_b.pdf".
        // A null name becomes empty and then falls back below.
        var safe = new string((name ?? "").Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        if (string.IsNullOrWhiteSpace(safe)) safe = "datei.bin";

        // The datei_id prefix keeps two files with the same name apart. A repeated download of the
        // same file overwrites its earlier copy, because File.Create truncates.
        var target = Path.Combine(FileSystem.CacheDirectory, "ausbildung_" + datei.datei_id + "_" + safe);
        await using var input = await response.Content.ReadAsStreamAsync();
        await using var output = File.Create(target);
        await input.CopyToAsync(output);
        return target;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        // The server's body goes into the message, and the status code is carried on the
        // exception.
        var body = await response.Content.ReadAsStringAsync();
        throw new HttpRequestException(
            "Ausbildung: HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase + ". " + body, null, response.StatusCode);
    }
}
