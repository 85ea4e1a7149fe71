/*
 * Wraps an HTTP API for drink articles: listing, fetching, creating, updating and deleting them
 * under one base path, plus uploading or removing a PNG icon for an article. Each method gets the
 * named "Api" client from the factory and sends one request. Every method except DeleteAsync then
 * deserializes a read DTO from the JSON response. A non-success status surfaces as an
 * HttpRequestException rather than as a return value.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using FireDB.Models.GetraenkeModels;

namespace FireDB.Services.GetraenkeStore;

public class GetraenkeArtikelStore : IDataStoreStringId<
    GetraenkeArtikelReadDto,
    GetraenkeArtikelCreateDto,
    GetraenkeArtikelUpdateDto>
{
    private readonly System.Net.Http.IHttpClientFactory _httpFactory;
    /// <summary>
    /// This is evaluated on every access, so each request gets a client from the factory. The
    /// relative paths below resolve against that named client's base address.
    /// </summary>
    private System.Net.Http.HttpClient Api => _httpFactory.CreateClient("Api");

    private const string BasePath = "getraenke/artikel";

    public GetraenkeArtikelStore(System.Net.Http.IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    /// <summary>
    /// The interface overload leaves out no-sale articles; only the bool overload adds
    /// include_no_sale=true to the query.
    /// </summary>
    public Task<IEnumerable<GetraenkeArtikelReadDto>> GetAllAsync() => GetAllAsync(includeNoSale: false);

    public async Task<IEnumerable<GetraenkeArtikelReadDto>> GetAllAsync(bool includeNoSale)
    {
        var url = includeNoSale
            ? $"{BasePath}?include_no_sale=true"
            : BasePath;

        var response = await Api.GetAsync(url);
        response.EnsureSuccessStatusCode();

        var items = await response.Content.ReadFromJsonAsync<IEnumerable<GetraenkeArtikelReadDto>>();
        // A JSON null body yields an empty sequence instead of null.
        return items ?? Enumerable.Empty<GetraenkeArtikelReadDto>();
    }

    public Task<GetraenkeArtikelReadDto> GetByIdAsync(string id)
        => Api.GetFromJsonAsync<GetraenkeArtikelReadDto>($"{BasePath}/{id}")!;

    public Task<GetraenkeArtikelReadDto> GetAsync(string id)
        => GetByIdAsync(id);

    public async Task<GetraenkeArtikelReadDto> CreateAsync(GetraenkeArtikelCreateDto dto)
    {
        var response = await Api.PostAsJsonAsync(BasePath, dto);
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<GetraenkeArtikelReadDto>();
        return result!;
    }

    public async Task<GetraenkeArtikelReadDto> UpdateAsync(string id, GetraenkeArtikelUpdateDto dto)
    {
        var response = await Api.PutAsJsonAsync($"{BasePath}/{id}", dto);
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<GetraenkeArtikelReadDto>();
        return result!;
    }

    /// <summary>
    /// Returns true whenever it returns at all; a failed delete throws from EnsureSuccessStatusCode
    /// instead of yielding false.
    /// </summary>
    public async Task<bool> DeleteAsync(string id)
    {
        var response = await Api.DeleteAsync($"{BasePath}/{id}");
        response.EnsureSuccessStatusCode();
        return true;
    }

    public async Task<GetraenkeArtikelReadDto> UploadIconPngAsync(
        string artikelId,
        Stream pngStream,
        string fileName)
    {
        // Disposing the content disposes the StreamContent and, with it, the caller's pngStream,
        // so the stream can't be reused after this call. The part is named "file" and typed
        // image/png, and the response is read as the updated article.
        using var content = new MultipartFormDataContent();
        using var fileContent = new StreamContent(pngStream);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");

        content.Add(fileContent, "file", fileName);

        var response = await Api.PostAsync($"{BasePath}/{artikelId}/icon", content);
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<GetraenkeArtikelReadDto>();
        return result!;
    }

    public async Task<GetraenkeArtikelReadDto> DeleteIconAsync(string artikelId)
    {
        var response = await Api.DeleteAsync($"{BasePath}/{artikelId}/icon");
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<GetraenkeArtikelReadDto>();
        return result!;
    }
}
