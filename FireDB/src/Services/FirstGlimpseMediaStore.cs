/*
 * Lists and downloads mission media through the FireDB API client. ListAsync turns optional
 * filters into a query string. GetDownloadUri picks the server-given link or builds one from the
 * media id. DownloadToTempAsync streams the file into the app cache, and ExportToDocumentsAsync
 * copies that cached file into a documents subfolder. Every request goes through
 * EnsureSuccessAsync, which turns a failed status into an exception carrying the status and
 * response body.
 */
using FireDB.Models;
using FireDB.Shared.DTOs.Media;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace FireDB.Services;

/// <summary>
/// Client fuer First Glimpse Einsatzmedien.
/// Nutzt den normalen FireDB-API-Client mit Bearer-Token. Es gibt bewusst
/// keine anonyme Download-Funktion mehr.
/// </summary>
public sealed class FirstGlimpseMediaStore
{
    private const string BasePath = "api/v1/mobile/media";
    private readonly HttpClient _api;
    private readonly JsonSerializerOptions _json;

    public FirstGlimpseMediaStore(HttpClient api, JsonSerializerOptions json)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        // A null options argument falls back to web defaults: camelCase names and case-insensitive
        // reading.
        _json = json ?? new JsonSerializerOptions(JsonSerializerDefaults.Web);
    }

    public async Task<IReadOnlyList<FirstGlimpseMediaReadDto>> ListAsync(
        string? einsatznummer = null,
        string? sourceApp = null,
        string? mediaType = null,
        string? fahrzeugId = null,
        DateTimeOffset? dateFrom = null,
        DateTimeOffset? dateTo = null,
        int limit = 1000,
        int offset = 0)
    {
        var query = new List<string>();
        AddQuery(query, "einsatznummer", einsatznummer);
        AddQuery(query, "source_app", sourceApp);
        AddQuery(query, "media_type", mediaType);
        AddQuery(query, "fahrzeug_id", fahrzeugId);
        // Times are converted to UTC and written in round-trip "O" format, so a value with offset
        // +02:00 is sent two hours earlier with a trailing Z.
        if (dateFrom.HasValue) AddQuery(query, "date_from", dateFrom.Value.UtcDateTime.ToString("O"));
        if (dateTo.HasValue) AddQuery(query, "date_to", dateTo.Value.UtcDateTime.ToString("O"));
        // The limit is clamped to 1..2000, so 5000 becomes 2000 and 0 becomes 1; a negative offset
        // becomes 0. Both parameters are always sent.
        AddQuery(query, "limit", Math.Clamp(limit, 1, 2000).ToString(CultureInfo.InvariantCulture));
        AddQuery(query, "offset", Math.Max(0, offset).ToString(CultureInfo.InvariantCulture));

        var url = query.Count == 0
            ? BasePath
            : BasePath + "?" + string.Join("&", query);

        var response = await _api.GetAsync(url);
        await EnsureSuccessAsync(response);

        var rows = await response.Content.ReadFromJsonAsync<List<FirstGlimpseMediaReadDto>>(_json);
        return rows ?? new List<FirstGlimpseMediaReadDto>();
    }

    public Uri GetDownloadUri(FirstGlimpseMediaReadDto item)
    {
        // Leading slashes are trimmed because a rooted relative path would replace the path part
        // of BaseAddress instead of extending it. BaseAddress must be set.
        var relative = string.IsNullOrWhiteSpace(item.DownloadUrl)
            ? BasePath + "/" + Uri.EscapeDataString(item.MediaId) + "/download"
            : item.DownloadUrl.TrimStart('/');

        return new Uri(_api.BaseAddress!, relative);
    }

    public async Task<string> DownloadToTempAsync(FirstGlimpseMediaReadDto item)
    {
        var uri = GetDownloadUri(item);
        // ResponseHeadersRead lets the body stream into the file instead of being buffered in
        // memory first. The response is disposed when the method ends.
        using var response = await _api.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
        await EnsureSuccessAsync(response);

        var fileName = MakeSafeFileName(string.IsNullOrWhiteSpace(item.OriginalFilename)
            ? item.StoredFilename
            : item.OriginalFilename);

        // Prefixing the media id keeps items with the same file name apart. File.Create overwrites
        // an earlier download of the same item.
        var target = Path.Combine(FileSystem.CacheDirectory, "first_glimpse_" + item.MediaId + "_" + fileName);
        await using var input = await response.Content.ReadAsStreamAsync();
        await using var output = File.Create(target);
        await input.CopyToAsync(output);
        return target;
    }

    public async Task<string> ExportToDocumentsAsync(FirstGlimpseMediaReadDto item)
    {
        var temp = await DownloadToTempAsync(item);
        var documentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var target = Path.Combine(documentsFolder, "FireDB", "Medien");
        Directory.CreateDirectory(target);

        var fileName = MakeSafeFileName(string.IsNullOrWhiteSpace(item.OriginalFilename)
            ? item.StoredFilename
            : item.OriginalFilename);

        var destination = Path.Combine(target, fileName);
        // On a name clash a local timestamp is added before the extension, so "bericht.pdf"
        // becomes "bericht_yyyyMMdd_HHmmss.pdf". Because overwrite is false, File.Copy throws
        // IOException if that name exists as well. The cached temp file is left in place.
        if (File.Exists(destination))
        {
            var stem = Path.GetFileNameWithoutExtension(fileName);
            var extension = Path.GetExtension(fileName);
            destination = Path.Combine(target, stem + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + extension);
        }

        File.Copy(temp, destination, overwrite: false);
        return destination;
    }

    private static void AddQuery(List<string> query, string name, string? value)
    {
        // Blank values are skipped entirely; other values are trimmed and percent-encoded.
        if (string.IsNullOrWhiteSpace(value)) return;
        query.Add(name + "=" + Uri.EscapeDataString(value.Trim()));
    }

    /// <summary>
    /// Replaces each character that is invalid in file names with an underscore, so "a/b" becomes
    /// "a_b". Falls back to "media.bin" if nothing but whitespace remains.
    /// </summary>
    private static string MakeSafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "media.bin" : safe;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        // The body is read before the exception is chosen so it can be appended to the message. A
        // 401 is raised as UnauthorizedAccessException, which callers can catch apart from other
        // HTTP failures.
        if (response.IsSuccessStatusCode) return;

        var body = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            throw new UnauthorizedAccessException(
                "Bitte zuerst in FireDB anmelden. Die Einsatzmedienansicht benoetigt einen gueltigen Bearer-Token.");
        }

        throw new HttpRequestException(
            "Einsatzmedien konnten nicht geladen werden: HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase + ". " + body);
    }
}
