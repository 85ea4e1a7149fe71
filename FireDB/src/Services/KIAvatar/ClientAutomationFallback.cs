using FireDB.KIAvatar.Actions;
using Microsoft.Extensions.Logging;

namespace FireDB.Services.KIAvatar;

/// <summary>
/// One run of an automation target as the assistant's tools read it back.
/// </summary>
public sealed record ClientAutomationAuditEntry(
    DateTimeOffset CreatedAtUtc, Guid RequestId, string ActionName, string TargetKey,
    bool Success, bool TimedOut, string Message, string Source);

/// <summary>
/// The most recent automation runs of this client session, newest first (kept in memory).
/// </summary>
public sealed class ClientAutomationAuditStore
{
    /// <summary>
    /// Upper bound on the kept runs. The 201st entry pushes out the oldest one.
    /// </summary>
    private const int Capacity = 200;
    private readonly LinkedList<ClientAutomationAuditEntry> _entries = new();

    public void Add(ClientAutomationAuditEntry entry)
    {
        lock (_entries)
        {
            // The newest entry goes to the head, so removing the tail always drops the oldest, and
            // GetRecent returns newest first.
            _entries.AddFirst(entry);
            if (_entries.Count > Capacity) _entries.RemoveLast();
        }
    }

    public IReadOnlyList<ClientAutomationAuditEntry> GetRecent()
    {
        // The copy is taken under the lock, so callers can enumerate it while other runs are being
        // added.
        lock (_entries) return _entries.ToList();
    }
}

/// <summary>
/// Runs the registered automation targets for action names no handler owns: only actions the access
/// policy allows, each within the timeout, every run written to the audit store.
/// </summary>
public sealed class ClientAutomationFallback(
    ClientAutomationTargetRegistry registry,
    AssistantClientAccessPolicy policy,
    ClientAutomationAuditStore auditStore,
    ILogger<ClientAutomationFallback> logger,
    TimeSpan timeout) : IClientAutomationFallback
{
    public string FallbackKey => "legacy-automation";

    public IReadOnlyList<ClientActionDescriptor> GetSupportedActions() => registry.GetAllDescriptors();

    public bool IsKnownAction(string actionName) => registry.IsKnownAction(actionName);

    public async Task<ClientAutomationExecutionResult> TryExecuteAsync(IClientActionExecutionContext context)
    {
        var request = context.Request;
        // An unknown action is reported as not handled and leaves no audit entry.
        if (!registry.TryGetByActionName(request.ActionName, out var target) || target is null)
            return ClientAutomationExecutionResult.NotHandled(request.RequestId, $"Kein AutomationTarget für '{request.ActionName}'.");

        // A refused action counts as handled and is audited as a failure, without the target ever
        // running.
        if (!policy.IsActionAllowed(request.ActionName))
            return Audited(ClientActionResult.Fail(request.RequestId, $"Die Aktion '{request.ActionName}' ist nicht freigegeben."), false);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
        // The linked source ends on the caller's cancellation or on the timeout, whichever comes
        // first.
        cts.CancelAfter(timeout);
        try
        {
            // WaitAsync stops waiting even on a target that ignores its token, so the timeout
            // holds in that case too.
            return Audited(await target.ExecuteAsync(context, cts.Token).WaitAsync(cts.Token), false);
        }
        catch (OperationCanceledException) when (!context.CancellationToken.IsCancellationRequested)
        {
            // Only a cancellation the caller did not ask for counts as a timeout. A caller
            // cancellation skips this filter, lands in the general catch below and is audited as
            // an ordinary failure.
            return Audited(ClientActionResult.Fail(request.RequestId, $"Die Aktion '{request.ActionName}' hat das Zeitlimit überschritten."), true);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "AutomationTarget {TargetKey} fehlgeschlagen", target.TargetKey);
            return Audited(ClientActionResult.Fail(request.RequestId, $"Fehler bei Aktion '{request.ActionName}': {ex.Message}"), false);
        }

        // Every handled outcome passes through here, so each refused or attempted run leaves
        // exactly one audit entry.
        ClientAutomationExecutionResult Audited(ClientActionResult result, bool timedOut)
        {
            auditStore.Add(new ClientAutomationAuditEntry(DateTimeOffset.UtcNow, request.RequestId, request.ActionName,
                target.TargetKey, result.Success, timedOut, result.Message, request.Source));
            return ClientAutomationExecutionResult.HandledResult(result);
        }
    }
}
