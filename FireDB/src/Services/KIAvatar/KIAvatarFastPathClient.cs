namespace FireDB.Services.KIAvatar;

/// <summary>
/// The assistant service's fast-path rules (answers it gives without the language model): read,
/// replace, and have the running service reread them.
/// </summary>
public sealed class KIAvatarFastPathClient
{
    private readonly KIAvatarAssistantHttpClient _http;

    public KIAvatarFastPathClient(KIAvatarAssistantHttpClient http) => _http = http;

    public Task<T?> GetRulesAsync<T>(string baseUrl, CancellationToken cancellationToken = default)
        => _http.GetJsonAsync<T>(baseUrl, "/fast-path/rules", TimeSpan.FromSeconds(10), cancellationToken);

    /// <summary>Replaces the whole rule document; the answer carries the document as stored.</summary>
    public Task<T?> SaveRulesAsync<T>(string baseUrl, object document, CancellationToken cancellationToken = default)
        => _http.PostJsonAsync<T>(baseUrl, "/fast-path/rules", document, TimeSpan.FromSeconds(15), cancellationToken);

    public Task<T?> ReloadRulesAsync<T>(string baseUrl, CancellationToken cancellationToken = default)
        => _http.PostJsonAsync<T>(baseUrl, "/fast-path/reload", null, TimeSpan.FromSeconds(15), cancellationToken);
}
