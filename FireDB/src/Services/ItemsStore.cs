/*
 * Client for the item inventory endpoints: filtered listing, pool aggregates, batch creation,
 * taking items from a pool, returning them and deleting them. Paths start with "/", so they
 * resolve from the host root of BaseAddress. Bulk deletion lists matching items first and then
 * deletes them one by one. A non-success status throws HttpRequestException from
 * EnsureSuccessStatusCode.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models;
using System.Web;

namespace FireDB.Services;

public sealed class ItemsStore
{
    private readonly HttpClient _http;
    private readonly JsonSerializerOptions _json;

    public ItemsStore(HttpClient http, JsonSerializerOptions json)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _json = json ?? new JsonSerializerOptions(JsonSerializerDefaults.Web);
    }

    public async Task<List<ItemDto>> GetItemsAsync(
        string? location = null,
        string? gruppe = null,
        string? typ = null,
        string? hersteller = null,
        string? modell = null,
        string? groesse = null,
        string? barcode = null)
    {
        // ParseQueryString gives an empty collection whose ToString URL-encodes names and values.
        // Only the filters set here appear, so gruppe "A B" gives "gruppe=A+B".
        var query = HttpUtility.ParseQueryString(string.Empty);
        if (!string.IsNullOrWhiteSpace(location)) query["location"] = location;
        if (!string.IsNullOrWhiteSpace(gruppe)) query["gruppe"] = gruppe;
        if (!string.IsNullOrWhiteSpace(typ)) query["typ"] = typ;
        if (!string.IsNullOrWhiteSpace(hersteller)) query["hersteller"] = hersteller;
        if (!string.IsNullOrWhiteSpace(modell)) query["modell"] = modell;
        if (!string.IsNullOrWhiteSpace(groesse)) query["groesse"] = groesse;
        if (!string.IsNullOrWhiteSpace(barcode)) query["barcode"] = barcode;

        // With no filters the query string is empty and the plain path is requested.
        string url = "/items";
        var qs = query.ToString();
        if (!string.IsNullOrEmpty(qs))
            url += "?" + qs;

        using var resp = await _http.GetAsync(url);
        resp.EnsureSuccessStatusCode();

        string raw = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<List<ItemDto>>(raw, _json) ?? new List<ItemDto>();
    }

    /// <summary>
    /// A blank group means no filter; otherwise the group is escaped into the query.
    /// </summary>
    public async Task<List<PoolAggregateRowDto>> GetPoolAggregateAsync(string? gruppe = null)
    {
        string url = string.IsNullOrWhiteSpace(gruppe)
            ? "/items/pool_agg"
            : "/items/pool_agg?gruppe=" + Uri.EscapeDataString(gruppe);

        using var resp = await _http.GetAsync(url);
        resp.EnsureSuccessStatusCode();

        string raw = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<List<PoolAggregateRowDto>>(raw, _json)
               ?? new List<PoolAggregateRowDto>();
    }

    public async Task<List<string>> BatchCreateAsync(BatchCreateBody body)
    {
        string json = JsonSerializer.Serialize(body, _json);
        using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

        using var resp = await _http.PostAsync("/items/batch", content);
        resp.EnsureSuccessStatusCode();

        string raw = await resp.Content.ReadAsStringAsync();
        // The response is read as a plain list of id strings; a JSON null gives an empty list.
        var ids = JsonSerializer.Deserialize<List<string>>(raw, _json) ?? new List<string>();
        return ids;
    }

    public async Task<string?> AssignFromPoolAsync(AssignFromPoolBody body)
    {
        string json = JsonSerializer.Serialize(body, _json);

        using var content = new StringContent(
            json,
            System.Text.Encoding.UTF8,
            "application/json"
        );

        using var resp = await _http.PostAsync(
            "/items/assign_from_pool",
            content
        );

        resp.EnsureSuccessStatusCode();

        string raw = await resp.Content.ReadAsStringAsync();
        // The response must be an object with string values. The "item_id" entry is returned, or
        // null if it is missing or the body is null.
        var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(raw, _json);

        if (dict != null && dict.TryGetValue("item_id", out var id))
            return id;

        return null;
    }

    public async Task<bool> ReturnToPoolAsync(string itemId)
    {
        var payload = new { item_id = itemId };

        string json = JsonSerializer.Serialize(payload, _json);
        using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

        using var resp = await _http.PostAsync("/items/return_to_pool", content);
        resp.EnsureSuccessStatusCode();
        // Either returns true or throws; false is never returned.
        return true;
    }

    public async Task<bool> DeleteItemAsync(string itemId)
    {
        // A blank id returns false without sending a request.
        if (string.IsNullOrWhiteSpace(itemId)) return false;
        using var resp = await _http.DeleteAsync("/items/" + Uri.EscapeDataString(itemId));
        resp.EnsureSuccessStatusCode();
        return true;
    }

    /// <summary>
    /// Uses the default Guid format: hyphenated and lowercase.
    /// </summary>
    public Task<bool> DeleteItemAsync(Guid itemId) => DeleteItemAsync(itemId.ToString());

    public async Task<int> DeleteItemsAsync(
        string? location = null,
        string? gruppe = null,
        string? typ = null,
        string? hersteller = null,
        string? modell = null,
        string? groesse = null,
        string? barcode = null)
    {
        // With no filter the listing is unfiltered, so every item it returns is deleted.
        var list = await GetItemsAsync(location, gruppe, typ, hersteller, modell, groesse, barcode) ?? new List<ItemDto>();
        int count = 0;
        // Items are deleted one request at a time. A failing delete is skipped and not counted, so
        // 5 matches with one failure returns 4.
        foreach (var it in list)
        {
            try
            {
                if (it is null) continue;
                string id = it.item_id.ToString();
                bool ok = await DeleteItemAsync(id);
                if (ok) count++;
            }
            catch { /* ignore per-item errors */ }
        }
        return count;
    }

    /// <summary>
    /// A null or blank barcode deletes nothing and returns 0.
    /// </summary>
    public Task<int> DeleteByBarcodeAsync(string barcode) => string.IsNullOrWhiteSpace(barcode) ? Task.FromResult(0) : DeleteItemsAsync(barcode: barcode);
}
