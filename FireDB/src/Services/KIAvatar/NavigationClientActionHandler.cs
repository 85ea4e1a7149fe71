/*
 * Handles the five navigation actions of the main window for the assistant. ExecuteAsync requires
 * the host's ClientActionExecutionContext and checks that the action is one of the supported
 * descriptors. It applies the access policy's context check to every action except OpenView, then
 * dispatches by name to a private executor. Each executor calls a MainPage method through
 * MainThread.InvokeOnMainThreadAsync so the UI change runs on the UI thread, and each success
 * result carries the request id and the navigation handler key. OpenView also checks the view key
 * against the policy's allowlist and routes the key entity.detail to an entity detail page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FireDB.KIAvatar.Actions;
using FireDB.KIAvatar.Context;
using ClientActionNames = FireDB.KIAvatar.Actions.AssistantActionNames;
using Microsoft.Maui.ApplicationModel;

namespace FireDB.Services.KIAvatar;

/// <summary>
/// Owner für Navigationsaktionen der globalen MainPage.
/// </summary>
public sealed class NavigationClientActionHandler : IClientActionHandler
{
    /// <summary>
    /// Shared by HandlerKey, every descriptor below and the handlerKey entry of success results.
    /// </summary>
    public const string DefaultHandlerKey = "navigation";

    public string HandlerKey => DefaultHandlerKey;

    /// <summary>
    /// Static and read-only, built once and returned as is by GetSupportedActions. CanHandle also
    /// searches this list, so an action added here needs a matching arm in the switch of
    /// ExecuteAsync, or it falls to the not-implemented failure. Only OpenView declares a
    /// parameter.
    /// </summary>
    private static readonly IReadOnlyList<ClientActionDescriptor> _supportedActions =
        new List<ClientActionDescriptor>
        {
            new()
            {
                // Action names are the ClientActionNames constant values, the same names that
                // are published as available actions and sent by requests.
                ActionName = ClientActionNames.OpenView,
                DisplayName = "View öffnen",
                Description = "Öffnet eine freigegebene View über ihren technischen View-Key.",
                IsMutating = true,
                RequiresConfirmation = false,
                HandlerKey = NavigationClientActionHandler.DefaultHandlerKey,
                Tags = new[] { "navigation", "view" },
                Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["viewKey"] = "Technischer Schlüssel der Ziel-View"
                }
            },
            new()
            {
                ActionName = ClientActionNames.GoHome,
                DisplayName = "Startseite öffnen",
                Description = "Navigiert zurück zur Startseite.",
                IsMutating = true,
                RequiresConfirmation = false,
                HandlerKey = NavigationClientActionHandler.DefaultHandlerKey,
                Tags = new[] { "navigation", "home" }
            },
            new()
            {
                ActionName = ClientActionNames.OpenAdmin,
                DisplayName = "Admin öffnen",
                Description = "Öffnet den Admin-Bereich.",
                IsMutating = true,
                RequiresConfirmation = false,
                HandlerKey = NavigationClientActionHandler.DefaultHandlerKey,
                Tags = new[] { "navigation", "admin" }
            },
            new()
            {
                ActionName = ClientActionNames.OpenKIAvatar,
                DisplayName = "KI-Avatar öffnen",
                Description = "Öffnet die KI-Avatar-Verwaltung.",
                IsMutating = true,
                RequiresConfirmation = false,
                HandlerKey = NavigationClientActionHandler.DefaultHandlerKey,
                Tags = new[] { "navigation", "admin", "kiavatar" }
            },
            new()
            {
                ActionName = ClientActionNames.OpenMitgliederverwaltung,
                DisplayName = "Mitgliederverwaltung öffnen",
                Description = "Öffnet die Mitgliederverwaltung.",
                IsMutating = true,
                RequiresConfirmation = false,
                HandlerKey = NavigationClientActionHandler.DefaultHandlerKey,
                Tags = new[] { "navigation", "mitglieder" }
            }
        };

    public IReadOnlyList<ClientActionDescriptor> GetSupportedActions() => _supportedActions;

    /// <summary>
    /// Blank or null names are rejected before the search; matching ignores case, so a name
    /// differing only in letter case still counts as supported.
    /// </summary>
    public bool CanHandle(string actionName)
    {
        if (string.IsNullOrWhiteSpace(actionName))
        {
            return false;
        }

        return _supportedActions.Any(x =>
            x.ActionName.Equals(actionName, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<ClientActionResult> ExecuteAsync(IClientActionExecutionContext context)
    {
        // A null context throws ArgumentNullException; every later check returns a failure result
        // instead.
        ArgumentNullException.ThrowIfNull(context);

        // The executors read MainPage and Policy from the host context type, so any other context
        // type gets a failure result carrying its request id.
        if (context is not ClientActionExecutionContext bridgeContext)
        {
            return ClientActionResult.Fail(
                context.Request.RequestId,
                $"Der {nameof(NavigationClientActionHandler)} benötigt einen host-spezifischen {nameof(ClientActionExecutionContext)}.");
        }

        var request = bridgeContext.Request;
        // The snapshot is read once, before any navigation; both the policy check and OpenView's
        // warnedDirtyContext flag use this pre-navigation state.
        var currentContext = bridgeContext.GetCurrentContext();

        if (!CanHandle(request.ActionName))
        {
            return ClientActionResult.Fail(
                request.RequestId,
                $"Aktion wird vom Handler '{HandlerKey}' nicht unterstützt: {request.ActionName}");
        }

        // OpenView skips this per-context check and relies on the checks inside
        // ExecuteOpenViewAsync; for the other four names the policy decides against the current
        // snapshot.
        if (!request.ActionName.Equals(ClientActionNames.OpenView, StringComparison.OrdinalIgnoreCase)
            && !bridgeContext.Policy.IsActionAllowedInContext(request.ActionName, currentContext))
        {
            return ClientActionResult.Fail(
                request.RequestId,
                $"Die Aktion '{request.ActionName}' ist im aktuellen Kontext nicht erlaubt.");
        }

        // Names compare case-insensitively, as in CanHandle. The default arm is reached only if a
        // supported descriptor has no arm here, and each of the current five has one.
        return request.ActionName switch
        {
            var x when x.Equals(ClientActionNames.OpenView, StringComparison.OrdinalIgnoreCase)
                => await ExecuteOpenViewAsync(bridgeContext, currentContext),
            var x when x.Equals(ClientActionNames.GoHome, StringComparison.OrdinalIgnoreCase)
                => await ExecuteGoHomeAsync(bridgeContext),
            var x when x.Equals(ClientActionNames.OpenAdmin, StringComparison.OrdinalIgnoreCase)
                => await ExecuteOpenAdminAsync(bridgeContext),
            var x when x.Equals(ClientActionNames.OpenKIAvatar, StringComparison.OrdinalIgnoreCase)
                => await ExecuteOpenKIAvatarAsync(bridgeContext),
            var x when x.Equals(ClientActionNames.OpenMitgliederverwaltung, StringComparison.OrdinalIgnoreCase)
                => await ExecuteOpenMitgliederverwaltungAsync(bridgeContext),
            _ => ClientActionResult.Fail(request.RequestId, $"Aktion nicht implementiert: {request.ActionName}")
        };
    }

    // ========= Entity Detail ========= //

    private static async Task<ClientActionResult> ExecuteEntityDetailAsync(
        ClientActionExecutionContext context,
        ClientContextSnapshot currentContext)
    {
        var request = context.Request;
        var mainPage = context.MainPage;
        // GetString trims values and turns blank ones into null, e.g. " 42 " becomes "42" and "  "
        // becomes null. The check below therefore catches missing, null and whitespace values
        // alike.
        var entityType = context.GetString("entityType");
        var entityId = context.GetString("entityId");

        if (string.IsNullOrWhiteSpace(entityType) || string.IsNullOrWhiteSpace(entityId))
        {
            return ClientActionResult.Fail(request.RequestId, "entityType oder entityId fehlt.");
        }

        // The lambda runs on the UI thread, and the page's boolean answer, whether the entity
        // could be opened, is awaited back here.
        var opened = await MainThread.InvokeOnMainThreadAsync(() => mainPage.OpenEntityDetailFromAssistant(entityType, entityId));

        // Both messages name the pair as type:id, e.g. entityType Foo with id 42 gives Foo:42.
        return opened
            ? ClientActionResult.Ok(request.RequestId, $"Entity geöffnet: {entityType}:{entityId}")
            : ClientActionResult.Fail(request.RequestId, $"Entity konnte nicht geöffnet werden: {entityType}:{entityId}");
    }

    // ========= Private Helpers ========= //

    private static async Task<ClientActionResult> ExecuteOpenViewAsync(
        ClientActionExecutionContext context,
        ClientContextSnapshot currentContext)
    {
        var request = context.Request;
        var mainPage = context.MainPage;

        var viewKey = context.GetString("viewKey");
        if (string.IsNullOrWhiteSpace(viewKey))
        {
            return ClientActionResult.Fail(
                request.RequestId,
                "Für OpenView fehlt der Parameter 'viewKey' oder er ist leer.");
        }

        // entity.detail is matched before the allowlist check and goes to the entity executor,
        // which reads entityType and entityId from the same request.
        if (viewKey.Equals("entity.detail", StringComparison.OrdinalIgnoreCase))
        {
            return await ExecuteEntityDetailAsync(context, currentContext);
        }

        // Every other key must pass the policy's view allowlist before the page is asked to open
        // it.
        if (!context.Policy.IsViewAllowed(viewKey))
        {
            return ClientActionResult.Fail(
                request.RequestId,
                $"Der View-Key '{viewKey}' ist nicht freigegeben.");
        }

        // Copies all request parameters, viewKey included, into a new case-insensitive dictionary
        // for the page. If the source holds two keys that differ only in case, this constructor
        // throws, and MainPageActionBus.ExecuteAsync turns the exception into a failure result.
        var parameters = new Dictionary<string, object?>(request.Parameters, StringComparer.OrdinalIgnoreCase);
        var openedView = await MainThread.InvokeOnMainThreadAsync(() => mainPage.OpenViewByKeyFromAssistant(viewKey, parameters));

        // A false return from the page ends in a failure even when the policy allowed the key.
        if (!openedView)
        {
            return ClientActionResult.Fail(
                request.RequestId,
                $"Unbekannter oder nicht freigegebener View-Key: {viewKey}");
        }

        // warnedDirtyContext is the policy's view-change warning decision for the pre-navigation
        // snapshot. It is computed after the view has opened and does not stop the navigation.
        var resultParameters = new Dictionary<string, object?>
        {
            ["viewKey"] = viewKey,
            ["warnedDirtyContext"] = context.Policy.ShouldWarnOnViewChange(currentContext),
            ["handlerKey"] = NavigationClientActionHandler.DefaultHandlerKey
        };

        return ClientActionResult.Ok(
            request.RequestId,
            $"View '{viewKey}' wurde geöffnet.",
            resultParameters);
    }

    /// <summary>
    /// The four parameterless executors share one shape: they call the page method on the UI
    /// thread, then return success with the handler key. No return value from the page is checked,
    /// so success means only that the call completed. An exception from the page propagates out of
    /// ExecuteAsync.
    /// </summary>
    private static async Task<ClientActionResult> ExecuteGoHomeAsync(
        ClientActionExecutionContext context)
    {
        var request = context.Request;
        var mainPage = context.MainPage;

        await MainThread.InvokeOnMainThreadAsync(() => mainPage.GoHomeFromAssistant());

        return ClientActionResult.Ok(
            request.RequestId,
            "Startseite geöffnet.",
            new Dictionary<string, object?>
            {
                ["handlerKey"] = NavigationClientActionHandler.DefaultHandlerKey
            });
    }

    private static async Task<ClientActionResult> ExecuteOpenAdminAsync(
        ClientActionExecutionContext context)
    {
        var request = context.Request;
        var mainPage = context.MainPage;

        await MainThread.InvokeOnMainThreadAsync(() => mainPage.OpenAdminFromAssistant());

        return ClientActionResult.Ok(
            request.RequestId,
            "Admin-Bereich geöffnet.",
            new Dictionary<string, object?>
            {
                ["handlerKey"] = NavigationClientActionHandler.DefaultHandlerKey
            });
    }

    private static async Task<ClientActionResult> ExecuteOpenKIAvatarAsync(
        ClientActionExecutionContext context)
    {
        var request = context.Request;
        var mainPage = context.MainPage;

        await MainThread.InvokeOnMainThreadAsync(() => mainPage.OpenKIAvatarFromAssistant());

        return ClientActionResult.Ok(
            request.RequestId,
            "KI-Avatar Verwaltung geöffnet.",
            new Dictionary<string, object?>
            {
                ["handlerKey"] = NavigationClientActionHandler.DefaultHandlerKey
            });
    }

    private static async Task<ClientActionResult> ExecuteOpenMitgliederverwaltungAsync(
        ClientActionExecutionContext context)
    {
        var request = context.Request;
        var mainPage = context.MainPage;

        await MainThread.InvokeOnMainThreadAsync(() => mainPage.OpenMitgliederverwaltungFromAssistant());

        return ClientActionResult.Ok(
            request.RequestId,
            "Mitgliederverwaltung geöffnet.",
            new Dictionary<string, object?>
            {
                ["handlerKey"] = NavigationClientActionHandler.DefaultHandlerKey
            });
    }
}
