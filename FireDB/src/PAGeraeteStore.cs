/*
 * Talks to the pa_geraet endpoints through the named "Api" client. Listing, single reads, create
 * and update send JSON requests and return the read DTO parsed from the response. These failures
 * surface as HttpRequestException, raised by the explicit status check in GetAllAsync, by
 * GetFromJsonAsync or by EnsureSuccessStatusCode.
 */
using System.Net.Http.Json;
using FireDB.Models.AtemschutzModels;
using FireDB.Services;

public class PAGeraeteStore : IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto>
{
    private readonly IHttpClientFactory _httpFactory;

    public PAGeraeteStore(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    /// <summary>
    /// A client is created from the "Api" registration on every access.
    /// </summary>
    private HttpClient Api => _httpFactory.CreateClient("Api");

    public async Task<IEnumerable<PAGeraeteReadDto>> GetAllAsync()
    {
        var resp = await Api.GetAsync("pa_geraet/");
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"GET /pa_geraet failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");

        var items = await resp.Content.ReadFromJsonAsync<IEnumerable<PAGeraeteReadDto>>();
        return items ?? Enumerable.Empty<PAGeraeteReadDto>();
    }

    public async Task<PAGeraeteReadDto> GetByIdAsync(string id)
    {
        var item = await Api.GetFromJsonAsync<PAGeraeteReadDto>($"pa_geraet/{id}");
        return item!;
    }

    public async Task<PAGeraeteReadDto> GetAsync(string id)
    {
        var item = await Api.GetFromJsonAsync<PAGeraeteReadDto>($"pa_geraet/{id}");
        return item!;
    }

    public async Task<PAGeraeteReadDto> CreateAsync(PAGeraeteCreateDto dto)
    {
        var resp = await Api.PostAsJsonAsync("pa_geraet/", dto);
        // This throws on a non-2xx status before the body is parsed, so an error payload is never
        // returned as a created record.
        resp.EnsureSuccessStatusCode();

        var created = await resp.Content.ReadFromJsonAsync<PAGeraeteReadDto>();
        return created!;
    }

    public async Task<PAGeraeteReadDto> UpdateAsync(string id, PAGeraeteUpdateDto dto)
    {
        var resp = await Api.PutAsJsonAsync($"pa_geraet/{id}", dto);
        resp.EnsureSuccessStatusCode();

        var updated = await resp.Content.ReadFromJsonAsync<PAGeraeteReadDto>();
        return updated!;
    }

    public Task<bool> DeleteAsync(string id)
    {
        return Task.FromResult(false);
    }
}
