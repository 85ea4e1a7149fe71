using System.Net.Http.Json;
using FireDB.KIAvatar.Context;

namespace FireDB.Services.KIAvatar;

/// <summary>
/// Sends the client's context to the local assistant (base address set at registration): each
/// screen snapshot to knowledge/context, the static project knowledge to
/// knowledge/project-manifest.
/// </summary>
public sealed class ClientContextPublisher
{
    private readonly HttpClient _http;
    private readonly AssistantProjectKnowledgeBuilder _knowledgeBuilder;
    private readonly SemaphoreSlim _manifestGate = new(1, 1);
    private bool _manifestPublished;

    public ClientContextPublisher(HttpClient http, AssistantProjectKnowledgeBuilder knowledgeBuilder)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _knowledgeBuilder = knowledgeBuilder ?? throw new ArgumentNullException(nameof(knowledgeBuilder));
    }

    public async Task PublishSnapshotAsync(ClientContextSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync("knowledge/context", snapshot, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Sends the shown view as a snapshot; a failed send is dropped (the caller does not wait).
    /// </summary>
    public async Task PublishViewContext(
        string? currentViewKey,
        string? currentViewTitle,
        Dictionary<string, string>? visibleFields,
        List<string>? allowedActions,
        List<string>? openPopups)
    {
        try
        {
            await PublishSnapshotAsync(new ClientContextSnapshot
            {
                CurrentViewKey = currentViewKey,
                CurrentViewTitle = currentViewTitle,
                VisibleFields = visibleFields ?? [],
                AllowedActions = allowedActions ?? [],
                OpenPopups = openPopups ?? [],
                CapturedAtUtc = DateTimeOffset.UtcNow
            });
        }
        catch (Exception)
        {
        }
    }

    public async Task PublishProjectKnowledgeAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync("knowledge/project-manifest", _knowledgeBuilder.Build(), cancellationToken);
        response.EnsureSuccessStatusCode();
        _manifestPublished = true;
    }

    /// <summary>
    /// Publishes the project knowledge once per run; false while the assistant cannot take it.
    /// </summary>
    public async Task<bool> EnsureProjectKnowledgePublishedAsync(CancellationToken cancellationToken = default)
    {
        await _manifestGate.WaitAsync(cancellationToken);
        try
        {
            if (!_manifestPublished)
                await PublishProjectKnowledgeAsync(cancellationToken);
            return true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        finally
        {
            _manifestGate.Release();
        }
    }

    public async Task ForcePublishProjectKnowledgeAsync(CancellationToken cancellationToken = default)
    {
        await _manifestGate.WaitAsync(cancellationToken);
        try { await PublishProjectKnowledgeAsync(cancellationToken); }
        finally { _manifestGate.Release(); }
    }
}
