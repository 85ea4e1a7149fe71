/*
 * Supplier client over the string-id store interface. It passes no serializer options, so the
 * System.Net.Http.Json web defaults apply, and every failure surfaces as an exception.
 */
using System.Net.Http.Json;
using FireDB.Models.GetraenkeModels;

namespace FireDB.Services.GetraenkeStore;

/// <summary>
/// REST store for drinks suppliers; throws on a non-success status like the article store.
/// </summary>
public class GetraenkeLieferantenStore : IDataStoreStringId<
    GetraenkeLieferantReadDto,
    GetraenkeLieferantCreateDto,
    GetraenkeLieferantUpdateDto>
{
    private readonly HttpClient _api;

    private const string BasePath = "getraenke/lieferanten";

    public GetraenkeLieferantenStore(HttpClient api)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
    }

    public async Task<IEnumerable<GetraenkeLieferantReadDto>> GetAllAsync()
    {
        // GetFromJsonAsync throws HttpRequestException on a failed status, and a JSON null body
        // becomes an empty list.
        var items = await _api.GetFromJsonAsync<List<GetraenkeLieferantReadDto>>(BasePath);
        return items ?? new List<GetraenkeLieferantReadDto>();
    }

    /// <summary>
    /// A missing supplier throws HttpRequestException instead of returning null. The "!" only
    /// quiets the compiler.
    /// </summary>
    public Task<GetraenkeLieferantReadDto> GetByIdAsync(string id)
        => _api.GetFromJsonAsync<GetraenkeLieferantReadDto>($"{BasePath}/{Uri.EscapeDataString(id)}")!;

    public async Task<GetraenkeLieferantReadDto> CreateAsync(GetraenkeLieferantCreateDto dto)
    {
        // Posted with the same default options as the reads.
        var response = await _api.PostAsJsonAsync(BasePath, dto);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<GetraenkeLieferantReadDto>())!;
    }

    public async Task<GetraenkeLieferantReadDto> UpdateAsync(string id, GetraenkeLieferantUpdateDto dto)
    {
        var response = await _api.PutAsJsonAsync($"{BasePath}/{Uri.EscapeDataString(id)}", dto);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<GetraenkeLieferantReadDto>())!;
    }

    public async Task<bool> DeleteAsync(string id)
    {
        var response = await _api.DeleteAsync($"{BasePath}/{Uri.EscapeDataString(id)}");
        // The method either returns true or throws, so a 404 surfaces as an exception, never as
        // false.
        response.EnsureSuccessStatusCode();
        return true;
    }
}
