/*
 * Vehicle store that inherits its CRUD calls from the shared string-id base class, with the
 * resource "fahrzeug". It adds the image routes, reusing the base's client, options and resource
 * name.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models;
using FireDB.Serialization;

namespace FireDB.Services;

/// <summary>
/// Vehicles under "fahrzeug" and their three image slots under "fahrzeug/{id}/bilder/{slot}".
/// </summary>
public sealed class FahrzeugeHttpStore
    : HttpStoreStringIdBase<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto>, IFahrzeugImageStore
{
    public FahrzeugeHttpStore(HttpClient http, JsonSerializerOptions? json = null)
        : base(http, "fahrzeug", json ?? JsonDefaults.Options) { }

    /// <summary>
    /// Builds "{resource}/{escaped id}/bilder"; the upload and delete calls append the slot number
    /// to it.
    /// </summary>
    private string Bilder(string fahrzeugId) => $"{_resource}/{Uri.EscapeDataString(fahrzeugId)}/bilder";

    /// <summary>
    /// A JSON null status answer is replaced by an empty status object.
    /// </summary>
    public async Task<FahrzeugBilderStatusDto> GetBilderStatusAsync(string fahrzeugId, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<FahrzeugBilderStatusDto>(Bilder(fahrzeugId), _json, ct) ?? new FahrzeugBilderStatusDto();

    public async Task UploadBildAsync(string fahrzeugId, int slot, Stream fileStream, string fileName, string contentType, CancellationToken ct = default)
    {
        // Disposing the form at the end of the method also disposes the file content added to it,
        // and with it the caller's stream.
        using var form = new MultipartFormDataContent();
        var file = new StreamContent(fileStream);
        // A blank content type falls back to application/octet-stream, and the part is sent under
        // the field name "file".
        file.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
        form.Add(file, "file", fileName);
        using var resp = await _http.PostAsync($"{Bilder(fahrzeugId)}/{slot}", form, ct);
        resp.EnsureSuccessStatusCode();
    }

    public async Task DeleteBildAsync(string fahrzeugId, int slot, CancellationToken ct = default)
    {
        using var resp = await _http.DeleteAsync($"{Bilder(fahrzeugId)}/{slot}", ct);
        resp.EnsureSuccessStatusCode();
    }
}
