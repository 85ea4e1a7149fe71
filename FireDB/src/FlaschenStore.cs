/*
 * A client-side store for the flasche resource. Each method sends one HTTP request through the
 * named "Api" client and maps the JSON body to the read DTO. Ids are percent-escaped into the
 * path. Create and update return the server's version of the record, and delete reports a 404 as
 * false instead of throwing.
 */
using System.Net;
using System.Net.Http.Json;
using FireDB.Models.AtemschutzModels;
using FireDB.Services;

public class FlaschenStore : IDataStoreStringId<FlaschenReadDto, FlaschenCreateDto, FlaschenUpdateDto>
{
    private readonly IHttpClientFactory _httpFactory;

    public FlaschenStore(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    /// <summary>
    /// Each access asks the factory for a new client from the "Api" registration, so base address
    /// and handlers come from that setup and no client is kept between calls.
    /// </summary>
    private HttpClient Api => _httpFactory.CreateClient("Api");

    public async Task<IEnumerable<FlaschenReadDto>> GetAllAsync()
    {
        var resp = await Api.GetAsync("flasche/");
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"GET /flasche fehlgeschlagen: {(int)resp.StatusCode} {resp.ReasonPhrase}");

        var items = await resp.Content.ReadFromJsonAsync<IEnumerable<FlaschenReadDto>>();
        // A body of JSON null yields an empty sequence, so callers get no null here.
        return items ?? Enumerable.Empty<FlaschenReadDto>();
    }

    public Task<FlaschenReadDto> GetByIdAsync(string id)
        => Api.GetFromJsonAsync<FlaschenReadDto>($"flasche/{Uri.EscapeDataString(id)}")!;

    public Task<FlaschenReadDto> GetAsync(string id)
        => GetByIdAsync(id);

    public async Task<FlaschenReadDto> CreateAsync(FlaschenCreateDto dto)
    {
        var resp = await Api.PostAsJsonAsync("flasche/", dto);
        resp.EnsureSuccessStatusCode();

        var created = await resp.Content.ReadFromJsonAsync<FlaschenReadDto>();
        return created!;
    }

    public async Task<FlaschenReadDto> UpdateAsync(string id, FlaschenUpdateDto dto)
    {
        var resp = await Api.PutAsJsonAsync($"flasche/{Uri.EscapeDataString(id)}", dto);
        resp.EnsureSuccessStatusCode();

        var updated = await resp.Content.ReadFromJsonAsync<FlaschenReadDto>();
        return updated!;
    }

    // robust (false bei NotFound)
    public async Task<bool> DeleteAsync(string id)
    {
        var resp = await Api.DeleteAsync($"flasche/{Uri.EscapeDataString(id)}");

        if (resp.IsSuccessStatusCode)
            return true;

        if (resp.StatusCode == HttpStatusCode.NotFound)
            return false;

        // This is reached only for non-2xx codes other than 404, such as 500, so this call throws
        // HttpRequestException.
        resp.EnsureSuccessStatusCode();
        return false;
    }
}
