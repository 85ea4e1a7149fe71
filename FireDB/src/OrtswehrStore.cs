/*
 * Stores ortswehr records using the same GET, POST, PUT and DELETE mapping onto the "Api" client
 * as the other stores. GetByIdAsync and GetAsync issue identical requests. Delete differs: it
 * rejects blank ids up front and treats every non-success status, including 404, as an exception
 * that carries the response body.
 */
using System.Net.Http.Json;
using FireDB.Models;
using FireDB.Services;

public class OrtswehrStore : IDataStoreStringId<OrtswehrReadDto, OrtswehrCreateDto, OrtswehrUpdateDto>
{
    private readonly IHttpClientFactory _httpFactory;

    public OrtswehrStore(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    private HttpClient Api => _httpFactory.CreateClient("Api");

    public async Task<IEnumerable<OrtswehrReadDto>> GetAllAsync()
    {
        var resp = await Api.GetAsync("ortswehr/");
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"GET /ortswehr failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");

        var items = await resp.Content.ReadFromJsonAsync<IEnumerable<OrtswehrReadDto>>();
        return items ?? Enumerable.Empty<OrtswehrReadDto>();
    }

    public async Task<OrtswehrReadDto> GetByIdAsync(string id)
    {
        // GetFromJsonAsync throws HttpRequestException on a non-success status, so a missing
        // record surfaces as an exception.
        var item = await Api.GetFromJsonAsync<OrtswehrReadDto>($"ortswehr/{id}");
        return item!;
    }

    public async Task<OrtswehrReadDto> GetAsync(string id)
    {
        var item = await Api.GetFromJsonAsync<OrtswehrReadDto>($"ortswehr/{id}");
        return item!;
    }

    public async Task<OrtswehrReadDto> CreateAsync(OrtswehrCreateDto dto)
    {
        var resp = await Api.PostAsJsonAsync("ortswehr/", dto);
        resp.EnsureSuccessStatusCode();

        var created = await resp.Content.ReadFromJsonAsync<OrtswehrReadDto>();
        return created!;
    }

    public async Task<OrtswehrReadDto> UpdateAsync(string id, OrtswehrUpdateDto dto)
    {
        var resp = await Api.PutAsJsonAsync($"ortswehr/{id}", dto);
        resp.EnsureSuccessStatusCode();

        var updated = await resp.Content.ReadFromJsonAsync<OrtswehrReadDto>();
        return updated!;
    }

    public async Task<bool> DeleteAsync(string id)
    {
        // The guard runs before any request, so null, empty or whitespace-only ids such as " "
        // throw ArgumentException.
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("ID ist leer.", nameof(id));

        // The using declaration disposes the response and its content when the method returns or
        // throws.
        using var resp = await Api.DeleteAsync($"ortswehr/{Uri.EscapeDataString(id)}");

        if (resp.IsSuccessStatusCode) return true;

        // The body is read into the message, giving for example "DELETE /ortswehr/5 failed: 500
        // Internal Server Error - ...", so server error details reach the caller.
        var body = await resp.Content.ReadAsStringAsync();
        throw new HttpRequestException($"DELETE /ortswehr/{id} failed: {(int)resp.StatusCode} {resp.ReasonPhrase} - {body}");
    }
}
