/*
 * Reads and writes lungenautomat records over HTTP through the factory's "Api" client. Create and
 * update DTOs are serialized as JSON, and the read DTO is deserialized from each response. Reads
 * and writes throw HttpRequestException on a failed status. Delete turns a 404 into false, so
 * removing a record that is already absent does not fail.
 */
using System.Net;
using System.Net.Http.Json;
using FireDB.Models.AtemschutzModels;
using FireDB.Services;

public class LungenautomatenStore : IDataStoreStringId<LungenautomatenReadDto, LungenautomatenCreateDto, LungenautomatenUpdateDto>
{
    private readonly IHttpClientFactory _httpFactory;

    public LungenautomatenStore(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    private HttpClient Api => _httpFactory.CreateClient("Api");

    public async Task<IEnumerable<LungenautomatenReadDto>> GetAllAsync()
    {
        var resp = await Api.GetAsync("lungenautomat/");
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"GET /lungenautomat fehlgeschlagen: {(int)resp.StatusCode} {resp.ReasonPhrase}");

        var items = await resp.Content.ReadFromJsonAsync<IEnumerable<LungenautomatenReadDto>>();
        // The null coalescing covers a body of JSON null, while an empty array already
        // deserializes to an empty sequence.
        return items ?? Enumerable.Empty<LungenautomatenReadDto>();
    }

    public Task<LungenautomatenReadDto> GetByIdAsync(string id)
        => Api.GetFromJsonAsync<LungenautomatenReadDto>($"lungenautomat/{Uri.EscapeDataString(id)}")!;

    public Task<LungenautomatenReadDto> GetAsync(string id)
        => GetByIdAsync(id);

    public async Task<LungenautomatenReadDto> CreateAsync(LungenautomatenCreateDto dto)
    {
        var resp = await Api.PostAsJsonAsync("lungenautomat/", dto);
        // The status check comes before the body is read, so an error payload is never
        // deserialized as a record.
        resp.EnsureSuccessStatusCode();
        var created = await resp.Content.ReadFromJsonAsync<LungenautomatenReadDto>();
        return created!;
    }

    public async Task<LungenautomatenReadDto> UpdateAsync(string id, LungenautomatenUpdateDto dto)
    {
        // The id goes into the escaped path and the DTO into the JSON body. The record read back
        // is the server's state after the update.
        var resp = await Api.PutAsJsonAsync($"lungenautomat/{Uri.EscapeDataString(id)}", dto);
        resp.EnsureSuccessStatusCode();
        var updated = await resp.Content.ReadFromJsonAsync<LungenautomatenReadDto>();
        return updated!;
    }

    // robust (false bei NotFound)
    public async Task<bool> DeleteAsync(string id)
    {
        var resp = await Api.DeleteAsync($"lungenautomat/{Uri.EscapeDataString(id)}");

        if (resp.IsSuccessStatusCode) 
            return true;

        if (resp.StatusCode == HttpStatusCode.NotFound)
            return false;

        resp.EnsureSuccessStatusCode(); 
        return false;
    }
}
