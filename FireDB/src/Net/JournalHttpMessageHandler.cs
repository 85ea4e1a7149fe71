/*
 * A delegating HTTP handler that records successful write requests in a journal. Before
 * forwarding, ShouldJournal picks POST, PUT, PATCH and DELETE calls outside the journal, auth and
 * rfid paths, and BuildSnapshotAsync captures actor, endpoint, entity, client ids and, for lending
 * calls, a few body fields. After the inner handler answers with a success status,
 * WriteJournalAsync adds the status code and posts the snapshot to journal/entries through the
 * named "ApiJournal" client. Failures while writing the journal are only logged, so the caller
 * always receives the original response.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using FireDB.Config;
using FireDB.Models;
using Microsoft.Extensions.Logging;

namespace FireDB.Net;

public sealed class JournalHttpMessageHandler : DelegatingHandler
{
    private static readonly HttpMethod PatchMethod = new("PATCH");

    private readonly IHttpClientFactory _httpFactory;
    private readonly JsonSerializerOptions _json;
    private readonly ILogger<JournalHttpMessageHandler>? _logger;

    public JournalHttpMessageHandler(
        IHttpClientFactory httpFactory,
        JsonSerializerOptions json,
        ILogger<JournalHttpMessageHandler>? logger = null)
    {
        _httpFactory = httpFactory;
        _json = json;
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // The snapshot is built before the request is sent; null means this request is not
        // journaled.
        var snapshot = ShouldJournal(request)
            ? await BuildSnapshotAsync(request, cancellationToken)
            : null;

        var response = await base.SendAsync(request, cancellationToken);

        // Failed requests leave no entry, so the journal reflects only writes the server accepted.
        if (snapshot is not null && response.IsSuccessStatusCode)
        {
            await WriteJournalAsync(snapshot, (int)response.StatusCode, cancellationToken);
        }

        return response;
    }

    /// <summary>
    /// Journal paths are excluded so that posts to journal/entries passing through this handler do
    /// not create further entries.
    /// </summary>
    private static bool ShouldJournal(HttpRequestMessage request)
    {
        if (request.RequestUri is null) return false;
        if (request.Method != HttpMethod.Post
            && request.Method != HttpMethod.Put
            && request.Method != HttpMethod.Delete
            && request.Method != PatchMethod)
            return false;

        // An absolute URI gives its path without the query; a relative URI is used whole, so
        // "/Auth/login" becomes "auth/login" after trimming and lowercasing and is skipped.
        var path = request.RequestUri.IsAbsoluteUri
            ? request.RequestUri.AbsolutePath
            : request.RequestUri.ToString();

        path = path.TrimStart('/').ToLowerInvariant();

        if (path.StartsWith("journal/", StringComparison.OrdinalIgnoreCase) || path == "journal")
            return false;

        if (path.StartsWith("auth/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("rfid/", StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    private static async Task<JournalEntryCreateDto> BuildSnapshotAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var uri = request.RequestUri!;
        var endpoint = uri.IsAbsoluteUri ? uri.PathAndQuery.TrimStart('/') : uri.ToString().TrimStart('/');
        var segments = endpoint.Split('?', 2)[0]
            .Split('/', StringSplitOptions.RemoveEmptyEntries);

        // Header values set on the request win; client and workstation ids fall back to
        // ClientIdProvider, while a missing correlation id stays null.
        var correlationId = request.Headers.TryGetValues("X-Correlation-Id", out var correlationValues)
            ? correlationValues.FirstOrDefault()
            : null;

        var clientId = request.Headers.TryGetValues("X-Client-Id", out var clientValues)
            ? clientValues.FirstOrDefault()
            : ClientIdProvider.GetClientId();

        var workstationId = request.Headers.TryGetValues("X-Workstation-Id", out var workstationValues)
            ? workstationValues.FirstOrDefault()
            : ClientIdProvider.GetWorkstationId();

        // entity_area is the first path segment, and details_json starts with the journal source
        // and payload_saved set to false.
        var dto = new JournalEntryCreateDto
        {
            actor_mitglied_id = SessionState.UserUuid,
            actor_display_name = SessionState.DisplayName,
            action = MapAction(request.Method),
            http_method = request.Method.Method.ToUpperInvariant(),
            endpoint = endpoint,
            entity_area = segments.FirstOrDefault(),
            entity_id = TryFindEntityId(segments),
            client_id = clientId,
            workstation_id = workstationId,
            correlation_id = correlationId,
            details_json = new Dictionary<string, object?>
            {
                ["journal_source"] = "client-http-handler",
                ["payload_saved"] = false,
            },
        };

        await AddMaterialVerleihDetailsAsync(dto, request, endpoint, cancellationToken);

        return dto;
    }

    /// <summary>
    /// Only requests whose endpoint starts with material-verleih/ausleihen and that carry a body
    /// add lend details; any read or parse error sets material_details_readable to false instead of
    /// failing the request.
    /// </summary>
    private static async Task AddMaterialVerleihDetailsAsync(JournalEntryCreateDto dto, HttpRequestMessage request, string endpoint, CancellationToken cancellationToken)
    {
        if (!endpoint.StartsWith("material-verleih/ausleihen", StringComparison.OrdinalIgnoreCase)
            || request.Content is null)
        {
            return;
        }

        try
        {
            var json = await request.Content.ReadAsStringAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(json)) return;

            using var doc = JsonDocument.Parse(json);
            AddJsonString(dto, doc.RootElement, "lend_to");
            AddJsonString(dto, doc.RootElement, "lend_start_date");
            AddJsonString(dto, doc.RootElement, "lend_end_date");
        }
        catch
        {
            dto.details_json["material_details_readable"] = false;
        }
    }

    private static void AddJsonString(JournalEntryCreateDto dto, JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var value)) return;
        // String values are stored as strings; any other JSON kind is stored as its text, so a
        // number 5 becomes "5".
        dto.details_json[key] = value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
    }

    /// <summary>
    /// POST maps to Create, DELETE to Delete, and PUT and PATCH both map to Update.
    /// </summary>
    private static string MapAction(HttpMethod method)
    {
        if (method == HttpMethod.Post) return "Create";
        if (method == HttpMethod.Delete) return "Delete";
        return "Update";
    }

    /// <summary>
    /// Scans segments from last to first and returns the first GUID or token of eight or more
    /// letters, digits, '_' or '-'; for ["mitglieder", "42"], "42" is too short, so "mitglieder" is
    /// returned.
    /// </summary>
    private static string? TryFindEntityId(string[] segments)
    {
        for (var i = segments.Length - 1; i >= 0; i--)
        {
            var value = segments[i];
            if (Guid.TryParse(value, out _)) return value;
            if (Regex.IsMatch(value, @"^[A-Za-z0-9_-]{8,}$")) return value;
        }

        return null;
    }

    private async Task WriteJournalAsync(JournalEntryCreateDto dto, int statusCode, CancellationToken cancellationToken)
    {
        try
        {
            // The status code is added only here, once the response is known.
            dto.details_json["status_code"] = statusCode;
            var journalClient = _httpFactory.CreateClient("ApiJournal");
            using var response = await journalClient.PostAsJsonAsync("journal/entries", dto, _json, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning("Journal entry could not be written. Status={Status}", response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Journal entry could not be written.");
        }
    }
}
