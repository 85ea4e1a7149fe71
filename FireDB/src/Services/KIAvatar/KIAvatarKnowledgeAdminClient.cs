using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Maui.Storage;

namespace FireDB.Services.KIAvatar;

/// <summary>
/// The property names follow the service's snake_case fields through JsonPropertyName, so renaming
/// a C# property does not change the wire name.
/// </summary>
public sealed class KnowledgeStatusDto
{
    [JsonPropertyName("internal_document_count")] public int InternalDocumentCount { get; set; }
    [JsonPropertyName("external_source_count")] public int ExternalSourceCount { get; set; }
    [JsonPropertyName("app_workflow_count")] public int AppWorkflowCount { get; set; }
}

public sealed class InternalDocumentDto
{
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("filename")] public string Filename { get; set; } = string.Empty;
    [JsonPropertyName("size_bytes")] public long SizeBytes { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Kept as the raw string the service sends. It is not parsed into a date here.
    /// </summary>
    [JsonPropertyName("created_utc")] public string? CreatedUtc { get; set; }
}

public sealed class ExternalKnowledgeSourceDto
{
    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
    [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
    [JsonPropertyName("active")] public bool Active { get; set; }
}

public sealed class AppKnowledgeWorkflowDto
{
    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
    [JsonPropertyName("description")] public string? Description { get; set; }
}

public sealed class KnowledgeReindexResultDto
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("documents_total")] public int DocumentsTotal { get; set; }
    [JsonPropertyName("documents_reindexed")] public int DocumentsReindexed { get; set; }
    [JsonPropertyName("documents_failed")] public int DocumentsFailed { get; set; }
    [JsonPropertyName("chunks_total")] public int ChunksTotal { get; set; }
}

/// <summary>
/// The assistant service's knowledge base as the knowledge administration manages it: status,
/// internal documents (upload, delete, reindex), external sources and the app's workflows. The
/// service is outside this program; failures throw with its answer.
/// </summary>
public sealed class KIAvatarKnowledgeAdminClient
{
    private const string BasePath = "knowledge";
    private readonly HttpClient _http;

    public KIAvatarKnowledgeAdminClient(HttpClient http) => _http = http;

    public Task<KnowledgeStatusDto?> GetStatusAsync(CancellationToken ct = default)
        => GetAsync<KnowledgeStatusDto>($"{BasePath}/status", ct);

    /// <summary>
    /// A JSON null body yields an empty list rather than null, so callers can enumerate the result
    /// without checks.
    /// </summary>
    public async Task<List<InternalDocumentDto>> GetInternalDocumentsAsync(CancellationToken ct = default)
        => await GetAsync<List<InternalDocumentDto>>($"{BasePath}/internal-documents", ct) ?? new();

    public async Task<List<ExternalKnowledgeSourceDto>> GetExternalSourcesAsync(CancellationToken ct = default)
        => await GetAsync<List<ExternalKnowledgeSourceDto>>($"{BasePath}/external-sources", ct) ?? new();

    public async Task<List<AppKnowledgeWorkflowDto>> GetAppWorkflowsAsync(CancellationToken ct = default)
        => await GetAsync<List<AppKnowledgeWorkflowDto>>($"{BasePath}/app-workflows", ct) ?? new();

    /// <summary>Uploads the picked file as a multipart form (field "file").</summary>
    public async Task<InternalDocumentDto> UploadInternalDocumentAsync(FileResult file, CancellationToken ct = default)
    {
        // The stream must stay open until PostAsync has sent the form. Disposing the form also
        // disposes the stream content.
        await using var stream = await file.OpenReadAsync();
        var content = new StreamContent(stream);
        // Without a picked content type, the part is sent without one rather than with a guessed
        // type.
        if (!string.IsNullOrWhiteSpace(file.ContentType))
            content.Headers.ContentType = new MediaTypeHeaderValue(file.ContentType);
        using var form = new MultipartFormDataContent { { content, "file", file.FileName } };
        using var response = await _http.PostAsync($"{BasePath}/internal-documents", form, ct);
        await EnsureSuccessAsync(response, ct);
        // A success answer with a null body still throws, so callers always get a document back.
        return await response.Content.ReadFromJsonAsync<InternalDocumentDto>(ct)
               ?? throw new HttpRequestException("Leere Antwort auf den Upload.");
    }

    public async Task DeleteInternalDocumentAsync(string id, CancellationToken ct = default)
    {
        // The id is escaped so that a slash or '?' inside it stays within one path segment.
        using var response = await _http.DeleteAsync($"{BasePath}/internal-documents/{Uri.EscapeDataString(id)}", ct);
        await EnsureSuccessAsync(response, ct);
    }

    public async Task<KnowledgeReindexResultDto> ReindexInternalDocumentsAsync(CancellationToken ct = default)
    {
        // Reindexing takes no body. The result reports how many documents were reindexed and how
        // many failed.
        using var response = await _http.PostAsync($"{BasePath}/internal-documents/reindex", null, ct);
        await EnsureSuccessAsync(response, ct);
        return await response.Content.ReadFromJsonAsync<KnowledgeReindexResultDto>(ct)
               ?? throw new HttpRequestException("Leere Antwort auf den Reindex.");
    }

    private async Task<T?> GetAsync<T>(string path, CancellationToken ct)
    {
        using var response = await _http.GetAsync(path, ct);
        await EnsureSuccessAsync(response, ct);
        // No options are passed, so the library's web defaults apply. The snake_case names come
        // from the attributes, not from the options.
        return await response.Content.ReadFromJsonAsync<T>(ct);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        // The body is read with the caller's token, so a cancellation during this read surfaces as
        // a cancellation instead of the HTTP error.
        var body = await response.Content.ReadAsStringAsync(ct);
        // The status code is attached to the exception, so callers can filter on StatusCode (for
        // example 404) without parsing the message.
        throw new HttpRequestException($"HTTP {(int)response.StatusCode} {response.ReasonPhrase}{(string.IsNullOrWhiteSpace(body) ? "" : ": " + body)}", null, response.StatusCode);
    }
}
