/*
 * Checks a client action request against a fixed, case-insensitive list of five action names and
 * returns a success or failure result. It does not navigate or run anything itself: an accepted
 * request only produces an Ok result that echoes the action name and the number of parameters.
 * Every result is returned as an already completed task.
 */
using FireDB.KIAvatar.Abstractions;
using FireDB.KIAvatar.Actions;

namespace FireDB.KIAvatar.Services;

public sealed class InMemoryAssistantActionBus : IAssistantActionBus
{
    public Task<ClientActionResult> ExecuteAsync(
        ClientActionRequest request,
        CancellationToken cancellationToken = default)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));

        // Rebuilt on every call. OrdinalIgnoreCase means "gohome" and "GoHome" are both accepted.
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "OpenView",
            "GoHome",
            "OpenAdmin",
            "OpenKIAvatar",
            "OpenMitgliederverwaltung"
        };

        // An unknown name returns Fail rather than throwing, so the caller only sees a result
        // carrying the request's id.
        if (!allowed.Contains(request.ActionName))
        {
            return Task.FromResult(
                ClientActionResult.Fail(request.RequestId, $"Unbekannte Aktion: {request.ActionName}"));
        }

        // The data dictionary carries the echoed name and a parameter count. For example, OpenView
        // with one viewKey parameter gives parameterCount 1.
        return Task.FromResult(
            ClientActionResult.Ok(
                request.RequestId,
                $"Aktion '{request.ActionName}' wurde vom Action-Bus akzeptiert.",
                new Dictionary<string, object?>
                {
                    ["actionName"] = request.ActionName,
                    ["parameterCount"] = request.Parameters.Count
                }));
    }
}
