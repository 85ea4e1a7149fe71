/*
 * Applies the same request pattern to the grundgeraet resource. GetAllAsync checks the status
 * itself and builds an error message from the code and reason phrase. Single reads rely on
 * GetFromJsonAsync throwing on failure. Create and update call EnsureSuccessStatusCode before
 * reading the returned record.
 */
using System.Net;
using System.Net.Http.Json;
using FireDB.Models.AtemschutzModels;
using FireDB.Services;

public class GrundgeraeteStore : IDataStoreStringId<GrundgeraeteReadDto, GrundgeraeteCreateDto, GrundgeraeteUpdateDto>
{
    private readonly IHttpClientFactory _httpFactory;

    public GrundgeraeteStore(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    private HttpClient Api => _httpFactory.CreateClient("Api");

    public async Task<IEnumerable<GrundgeraeteReadDto>> GetAllAsync()
    {
        var resp = await Api.GetAsync("grundgeraet/");
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"GET /grundgeraet fehlgeschlagen: {(int)resp.StatusCode} {resp.ReasonPhrase}");

        var items = await resp.Content.ReadFromJsonAsync<IEnumerable<GrundgeraeteReadDto>>();
        return items ?? Enumerable.Empty<GrundgeraeteReadDto>();
    }

    // escaping + konsistenter Umgang
    public Task<GrundgeraeteReadDto> GetByIdAsync(string id)
        => Api.GetFromJsonAsync<GrundgeraeteReadDto>($"grundgeraet/{Uri.EscapeDataString(id)}")!;

    /// <summary>
    /// This delegates to GetByIdAsync, so both share the same escaping and error behaviour.
    /// </summary>
    public Task<GrundgeraeteReadDto> GetAsync(string id)
        => GetByIdAsync(id);

    public async Task<GrundgeraeteReadDto> CreateAsync(GrundgeraeteCreateDto dto)
    {
        var resp = await Api.PostAsJsonAsync("grundgeraet/", dto);
        resp.EnsureSuccessStatusCode();

        var created = await resp.Content.ReadFromJsonAsync<GrundgeraeteReadDto>();
        return created!;
    }

    public async Task<GrundgeraeteReadDto> UpdateAsync(string id, GrundgeraeteUpdateDto dto)
    {
        var resp = await Api.PutAsJsonAsync($"grundgeraet/{Uri.EscapeDataString(id)}", dto);
        resp.EnsureSuccessStatusCode();

        var updated = await resp.Content.ReadFromJsonAsync<GrundgeraeteReadDto>();
        return updated!;
    }

    // robust (false bei NotFound)
    public async Task<bool> DeleteAsync(string id)
    {
        var resp = await Api.DeleteAsync($"grundgeraet/{Uri.EscapeDataString(id)}");

        if (resp.IsSuccessStatusCode) 
            return true;

        if (resp.StatusCode == HttpStatusCode.NotFound)
            return false;

        // This is reached only for non-2xx codes other than 404, such as 409 or 500, so this call
        // throws HttpRequestException.
        resp.EnsureSuccessStatusCode();
        return false;
    }
}
