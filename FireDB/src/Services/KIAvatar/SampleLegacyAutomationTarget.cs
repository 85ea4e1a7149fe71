/*
 * Provides a template fallback target whose descriptor advertises legacy.sample_action with one
 * example parameter. ExecuteAsync performs no work and returns a failure for every request.
 */
using System.Collections.Generic;
using FireDB.KIAvatar.Actions;

namespace FireDB.Services.KIAvatar;

/// <summary>
/// Beispiel-Target für bestehende Aktionen aus MainPage/UserControl-Altlasten.
/// Dient nur als Vorlage und ist an keine reale Altfläche gebunden.
/// </summary>
public sealed class SampleLegacyAutomationTarget : IClientAutomationTarget
{
    public string TargetKey => "sample.legacy.target";

    /// <summary>
    /// Built anew on each read, so every caller gets its own descriptor, parameter dictionary and
    /// tag list.
    /// </summary>
    public ClientActionDescriptor Descriptor => new()
    {
        ActionName = "legacy.sample_action",
        DisplayName = "Legacy-Beispielaktion",
        Description = "Beispielhafte kontrollierte Fallback-Aktion für einen Altbereich.",
        IsMutating = true,
        RequiresConfirmation = false,
        HandlerKey = "automation-fallback",
        Parameters = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["example"] = "Beispielparameter"
        },
        Tags = new List<string>
        {
            "legacy",
            "fallback",
            "automation"
        }
    };

    public System.Threading.Tasks.Task<ClientActionResult> ExecuteAsync(
        IClientActionExecutionContext context,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Returns an already completed task, so the method needs no async state machine; the
        // failure carries the incoming request id.
        return System.Threading.Tasks.Task.FromResult(
            ClientActionResult.Fail(context.Request.RequestId, "Das SampleLegacyAutomationTarget ist nur ein Template und noch nicht an eine reale Altfläche gebunden."));
    }
}
