/*
 * Calls the admin database-reset endpoints on the injected HttpClient. The two reads deserialize
 * through GetFromJsonAsync. The three write operations go through SendAsync, which sends the
 * confirmation and reason text as JSON, plus the record keys when deleting records. Any null
 * result becomes an HttpRequestException with a German message.
 */
using System.Net.Http.Json;
using FireDB.Shared.DTOs.Platform;

namespace FireDB.Client.Api;

public sealed class DatabaseResetApiClient(HttpClient httpClient)
{
    /// <summary>
    /// There is no leading slash, so routes are combined with the client's BaseAddress as relative
    /// URIs.
    /// </summary>
    const string BaseRoute = "api/v1/admin/database-reset";

    public async Task<DatabaseResetCatalogDto> GetCatalogAsync(CancellationToken ct = default)
        => await httpClient.GetFromJsonAsync<DatabaseResetCatalogDto>($"{BaseRoute}/tables", ct)
           ?? throw new HttpRequestException("Leerer Datenbankkatalog.");

    /// <summary>
    /// q is always sent, empty by default, and offset and limit default to 0 and 100;
    /// GetFromJsonAsync throws HttpRequestException on a failure status.
    /// </summary>
    public async Task<DatabaseResetRecordPageDto> GetRecordsAsync(string table, string query = "", int offset = 0, int limit = 100, CancellationToken ct = default)
        => await httpClient.GetFromJsonAsync<DatabaseResetRecordPageDto>(
               $"{BaseRoute}/tables/{Uri.EscapeDataString(table)}/records?q={Uri.EscapeDataString(query)}&offset={offset}&limit={limit}", ct)
           ?? throw new HttpRequestException("Leere Datensatzantwort.");

    public Task<DatabaseResetResultDto> DeleteRecordsAsync(string table, IReadOnlyList<string> keys, string confirmation, string reason, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, $"{BaseRoute}/tables/{Uri.EscapeDataString(table)}/records", new DatabaseResetRecordDeleteDto(confirmation, reason, keys), ct);

    public Task<DatabaseResetResultDto> ClearTableAsync(string table, string confirmation, string reason, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, $"{BaseRoute}/tables/{Uri.EscapeDataString(table)}", new DatabaseResetConfirmationDto(confirmation, reason), ct);

    /// <summary>
    /// dryRun travels in the query string as lowercase "true" or "false".
    /// </summary>
    public Task<DatabaseResetResultDto> FullResetAsync(string confirmation, string reason, bool dryRun, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, $"{BaseRoute}/full-reset?dryRun={dryRun.ToString().ToLowerInvariant()}", new DatabaseResetConfirmationDto(confirmation, reason), ct);

    private async Task<DatabaseResetResultDto> SendAsync<T>(HttpMethod method, string route, T body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, route) { Content = JsonContent.Create(body) };
        using var response = await httpClient.SendAsync(request, ct);
        // Only the numeric status is reported, for example "(403)"; the response body is not read.
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"Server hat die Bereinigung abgewiesen ({(int)response.StatusCode}).");
        return await response.Content.ReadFromJsonAsync<DatabaseResetResultDto>(ct) ?? throw new HttpRequestException("Leere Bereinigungsantwort.");
    }
}
