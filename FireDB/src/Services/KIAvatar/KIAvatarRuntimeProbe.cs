using System.Diagnostics;

namespace FireDB.Services.KIAvatar;

/// <summary>
/// Checks whether the local assistant service (GET /health) and Ollama (GET /api/tags) answer at
/// the given address: never throws, gives whether it answered and a line saying how.
/// </summary>
public sealed class KIAvatarRuntimeProbe
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public Task<(bool Ok, string Message)> ProbeAssistantAsync(string baseUrl, CancellationToken cancellationToken = default)
        => ProbeAsync("Assistant", baseUrl, "/health", cancellationToken);

    public Task<(bool Ok, string Message)> ProbeOllamaAsync(string baseUrl, CancellationToken cancellationToken = default)
        => ProbeAsync("Ollama", baseUrl, "/api/tags", cancellationToken);

    private static async Task<(bool Ok, string Message)> ProbeAsync(string name, string baseUrl, string path, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            using var response = await Http.GetAsync(KIAvatarAssistantHttpClient.BuildUri(baseUrl, path), cancellationToken);
            return response.IsSuccessStatusCode
                ? (true, $"{name} antwortet (HTTP {(int)response.StatusCode}, {watch.ElapsedMilliseconds} ms)")
                : (false, $"{name} antwortet mit HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return (false, $"{name} nicht erreichbar unter {baseUrl}: {ex.Message}");
        }
    }
}
