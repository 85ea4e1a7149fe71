/*
 * Routes an assistant tool call by its exact name to one of five handlers and always returns an
 * AssistantToolCallResult carrying the request's ID. Three read-only tools build dictionaries from
 * the context store, the access policy, the action bus and the audit store. client.open_view and
 * client.invoke_action check their arguments and the policy, build a ClientActionRequest, run it
 * through the action bus on the given MainPage, and map the bus result back into a tool result.
 */
using FireDB.KIAvatar.Abstractions;
using FireDB.KIAvatar.Actions;
using FireDB.KIAvatar.Tools;

namespace FireDB.Services.KIAvatar;

public sealed class KIAvatarToolDispatcher
{
    /// <summary>
    /// Source of the snapshot returned by client.get_context.
    /// </summary>
    private readonly IAssistantContextStore _contextStore;
    private readonly MainPageActionBus _actionBus;
    /// <summary>
    /// Holds the allow-lists for view keys and action names. They gate the two mutating tools and
    /// are also echoed in the read results so the assistant can see what it may call.
    /// </summary>
    private readonly AssistantClientAccessPolicy _policy;
    private readonly ClientAutomationAuditStore _automationAuditStore;

    public KIAvatarToolDispatcher(
        IAssistantContextStore contextStore,
        MainPageActionBus actionBus,
        AssistantClientAccessPolicy policy,
        ClientAutomationAuditStore automationAuditStore)
    {
        _contextStore = contextStore;
        _actionBus = actionBus;
        _policy = policy;
        _automationAuditStore = automationAuditStore;
    }

    /// <summary>
    /// Führt das von der KI bereitgestellte Frontend-Tool aus.
    /// </summary>
    /// <param name="mainPage">Die lebende MainPage-Instanz.</param>
    /// <param name="request">Der dem FireDB.Client bekannte Tool-Request.</param>
    /// <param name="cancellationToken">Abbruchtoken.</param>
    /// <returns>Das Toolergebnis im FireDB.Client-Format.</returns>
    public async Task<AssistantToolCallResult> ExecuteAsync(
        MainPage mainPage,
        AssistantToolCallRequest request,
        CancellationToken cancellationToken = default)
    {
        // These checks sit outside the try block, so a null argument throws instead of becoming a
        // Fail result; the catch block needs request.RequestId, which a null request could not
        // supply.
        if (mainPage is null)
        {
            throw new ArgumentNullException(nameof(mainPage));
        }

        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // Any exception from a handler, including an OperationCanceledException from the awaited
        // bus calls, is turned into a Fail result with the tool name and the exception message.
        try
        {
            // Matching is an exact, case-sensitive string comparison, so "Client.get_context"
            // falls through to the default branch.
            switch (request.ToolName)
            {
                case "client.get_context":
                    return ExecuteGetContext(request);
                case "client.list_actions":
                    return ExecuteListActions(request);
                case "client.get_automation_audit":
                    return ExecuteGetAutomationAudit(request);
                case "client.open_view":
                    return await ExecuteOpenViewAsync(mainPage, request, cancellationToken);
                case "client.invoke_action":
                    return await ExecuteInvokeActionAsync(mainPage, request, cancellationToken);
                default:
                    return AssistantToolCallResult.Fail(
                        request.RequestId,
                        $"Unbekanntes oder nicht unterstütztes Tool: {request.ToolName}");
            }
        }
        catch (Exception ex)
        {
            return AssistantToolCallResult.Fail(
                request.RequestId,
                $"Fehler bei Tool '{request.ToolName}': {ex.Message}");
        }
    }

    /// <summary>
    /// Liest den aktuell bekannten Client-Kontext aus.
    /// </summary>
    private AssistantToolCallResult ExecuteGetContext(AssistantToolCallRequest request)
    {
        var snapshot = _contextStore.GetCurrent();

        // Combines the snapshot with the policy allow-lists and the bus's handler keys so one call
        // reports state and permissions together; ToList copies OpenPopups and AllowedActions into
        // new lists, while VisibleFields is passed as it is.
        var data = new Dictionary<string, object?>
        {
            ["currentViewKey"] = snapshot.CurrentViewKey,
            ["currentViewTitle"] = snapshot.CurrentViewTitle,
            ["openPopups"] = snapshot.OpenPopups.ToList(),
            ["selectedEntityType"] = snapshot.SelectedEntityType,
            ["selectedEntityId"] = snapshot.SelectedEntityId,
            ["visibleFields"] = snapshot.VisibleFields,
            ["allowedActions"] = snapshot.AllowedActions.ToList(),
            ["isDirty"] = snapshot.IsDirty,
            ["capturedAtUtc"] = snapshot.CapturedAtUtc,
            ["allowedViewKeys"] = _policy.GetAllowedViewKeys(),
            ["allowedActionNames"] = _policy.GetAllowedActionNames(),
            ["registeredHandlerKeys"] = _actionBus.GetRegisteredHandlerKeys()
        };

        return AssistantToolCallResult.Ok(
            request.RequestId,
            "Client-Kontext erfolgreich gelesen.",
            data);
    }

    /// <summary>
    /// Liest die vom MainPage-Action-Bus registrierten Aktionen aus.
    /// </summary>
    private AssistantToolCallResult ExecuteListActions(AssistantToolCallRequest request)
    {
        // Each registered descriptor is flattened through its own ToDictionary; count is the
        // length of this list.
        var actions = _actionBus.GetRegisteredActions()
            .Select(d => d.ToDictionary())
            .ToList();

        var data = new Dictionary<string, object?>
        {
            ["count"] = actions.Count,
            ["actions"] = actions,
            ["handlerKeys"] = _actionBus.GetRegisteredHandlerKeys(),
            ["allowedActionNames"] = _policy.GetAllowedActionNames()
        };

        return AssistantToolCallResult.Ok(
            request.RequestId,
            "Registrierte Client-Aktionen erfolgreich gelesen.",
            data);
    }

    /// <summary>
    /// Liest das Audit-Protokoll lesender und schreibender Automationen aus.
    /// </summary>
    private AssistantToolCallResult ExecuteGetAutomationAudit(AssistantToolCallRequest request)
    {
        // Which entries count as recent is decided by the audit store. Each entry is copied into a
        // dictionary with camelCase keys, so the caller gets plain data rather than the store's
        // entry objects.
        var entries = _automationAuditStore
            .GetRecent()
            .Select(x => new Dictionary<string, object?>
            {
                ["createdAtUtc"] = x.CreatedAtUtc,
                ["requestId"] = x.RequestId,
                ["actionName"] = x.ActionName,
                ["targetKey"] = x.TargetKey,
                ["success"] = x.Success,
                ["timedOut"] = x.TimedOut,
                ["message"] = x.Message,
                ["source"] = x.Source
            })
            .ToList();

        var data = new Dictionary<string, object?>
        {
            ["count"] = entries.Count,
            ["entries"] = entries
        };

        return AssistantToolCallResult.Ok(
            request.RequestId,
            "Automation-Audit erfolgreich gelesen.",
            data);
    }

    /// <summary>
    /// Führt die View-Navigation kontrolliert über den Action-Bus aus.
    /// </summary>
    private async Task<AssistantToolCallResult> ExecuteOpenViewAsync(
        MainPage mainPage,
        AssistantToolCallRequest request,
        CancellationToken cancellationToken)
    {
        // A missing key and a present but null or blank value give different failure messages; the
        // second case is caught by the whitespace check below.
        if (!request.Arguments.TryGetValue("viewKey", out var viewKeyObj))
        {
            return AssistantToolCallResult.Fail(
                request.RequestId,
                "Für client.open_view fehlt das Argument 'viewKey'.");
        }

        // The value is stringified and trimmed before the policy check, so " Settings " is checked
        // and sent as "Settings".
        var viewKey = viewKeyObj?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(viewKey))
        {
            return AssistantToolCallResult.Fail(
                request.RequestId,
                "Das Argument 'viewKey' ist leer.");
        }

        // This checks the view key against the policy, not an action name; the fixed "OpenView"
        // action below gets no separate IsActionAllowed check here.
        if (!_policy.IsViewAllowed(viewKey))
        {
            return AssistantToolCallResult.Fail(
                request.RequestId,
                $"Der View-Key '{viewKey}' ist nicht freigegeben.");
        }

        // The payload is case-insensitive and starts with the trimmed key. The loop skips every
        // casing of "viewKey", so a "ViewKey" argument cannot overwrite it; arguments that differ
        // only in case, such as "mode" and "Mode", collapse, and the later one wins.
        var payload = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["viewKey"] = viewKey
        };

        foreach (var kvp in request.Arguments)
        {
            if (!kvp.Key.Equals("viewKey", StringComparison.OrdinalIgnoreCase))
            {
                payload[kvp.Key] = kvp.Value;
            }
        }

        var actionRequest = new ClientActionRequest
        {
            RequestId = request.RequestId,
            ActionName = "OpenView",
            Source = request.Source,
            Parameters = payload
        };

        // On failure only the bus message is passed on; on success the bus message and data are
        // returned unchanged.
        var result = await _actionBus.ExecuteAsync(mainPage, actionRequest, cancellationToken);
        if (!result.Success)
        {
            return AssistantToolCallResult.Fail(request.RequestId, result.Message);
        }

        return AssistantToolCallResult.Ok(request.RequestId, result.Message, result.Data);
    }

    /// <summary>
    /// Führt eine freigegebene Client-Aktion kontrolliert über den Action-Bus aus.
    /// </summary>
    private async Task<AssistantToolCallResult> ExecuteInvokeActionAsync(
        MainPage mainPage,
        AssistantToolCallRequest request,
        CancellationToken cancellationToken)
    {
        if (!request.Arguments.TryGetValue("action", out var actionObj))
        {
            return AssistantToolCallResult.Fail(
                request.RequestId,
                "Für client.invoke_action fehlt das Argument 'action'.");
        }

        var actionName = actionObj?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(actionName))
        {
            return AssistantToolCallResult.Fail(
                request.RequestId,
                "Das Argument 'action' ist leer.");
        }

        // The registration check runs before the policy check, so a name that is allowed but not
        // registered gets the "technically not known" message.
        if (!_actionBus.IsActionKnown(actionName))
        {
            return AssistantToolCallResult.Fail(
                request.RequestId,
                $"Die Aktion '{actionName}' ist technisch nicht bekannt.");
        }

        if (!_policy.IsActionAllowed(actionName))
        {
            return AssistantToolCallResult.Fail(
                request.RequestId,
                $"Die Aktion '{actionName}' ist nicht freigegeben.");
        }

        var actionRequest = new ClientActionRequest
        {
            RequestId = request.RequestId,
            ActionName = actionName,
            Source = request.Source
        };

        // Arguments are copied into the request's own Parameters collection using that
        // collection's key comparer. The only entries left out are those named "action" in any
        // casing.
        foreach (var kvp in request.Arguments)
        {
            if (!kvp.Key.Equals("action", StringComparison.OrdinalIgnoreCase))
            {
                actionRequest.Parameters[kvp.Key] = kvp.Value;
            }
        }

        var result = await _actionBus.ExecuteAsync(mainPage, actionRequest, cancellationToken);
        if (!result.Success)
        {
            return AssistantToolCallResult.Fail(request.RequestId, result.Message);
        }

        return AssistantToolCallResult.Ok(request.RequestId, result.Message, result.Data);
    }
}
