using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FireDB.KIAvatar.Abstractions;
using FireDB.KIAvatar.Actions;

namespace FireDB.Services.KIAvatar;

/// <summary>
/// Zentraler Einstiegspunkt für lokale Aktionen, die im Hauptfenster ausgeführt werden dürfen.
/// </summary>
public sealed class MainPageActionBus
{
    private readonly IServiceProvider _services;
    private readonly AssistantClientAccessPolicy _policy;
    private readonly IAssistantContextStore _contextStore;
    private readonly ClientActionRegistry _registry;
    private readonly IClientAutomationFallback _automationFallback;

    public MainPageActionBus(
        IServiceProvider services,
        AssistantClientAccessPolicy policy,
        IAssistantContextStore contextStore,
        IClientAutomationFallback? automationFallback = null)
    {
        _services = services;
        _policy = policy;
        _contextStore = contextStore;
        // The registry is always the default catalog and is not taken from the service provider.
        _registry = ClientActionCatalogBuilder.BuildDefault();
        // Without an injected fallback the null object is used, so fallback calls never need null
        // checks.
        _automationFallback = automationFallback ?? NullClientAutomationFallback.Instance;
    }

    public async Task<ClientActionResult> ExecuteAsync(
        MainPage mainPage,
        ClientActionRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mainPage);
        ArgumentNullException.ThrowIfNull(request);

        try
        {
            if (string.IsNullOrWhiteSpace(request.ActionName))
            {
                return ClientActionResult.Fail(request.RequestId, "Die Aktion enthält keinen gültigen ActionName.");
            }

            var context = new ClientActionExecutionContext
            {
                Request = request,
                MainPage = mainPage,
                ContextStore = _contextStore,
                Policy = _policy,
                Services = _services,
                CancellationToken = cancellationToken
            };

            // Registered handlers take precedence. The automation fallback is consulted only for
            // names the registry does not know.
            if (_registry.TryGetHandler(request.ActionName, out var handler) && handler is not null)
            {
                return await handler.ExecuteAsync(context);
            }

            // An unhandled fallback result means neither the registry nor the fallback owns the
            // name, which yields the "not registered" failure below.
            var fallbackResult = await _automationFallback.TryExecuteAsync(context);
            if (fallbackResult.Handled)
            {
                return fallbackResult.Result;
            }

            return ClientActionResult.Fail(
                request.RequestId,
                $"Aktion nicht registriert oder nicht unterstützt: {request.ActionName}");
        }
        catch (Exception exception)
        {
            return ClientActionResult.Fail(
                request.RequestId,
                $"Fehler bei Aktion '{request.ActionName}': {exception.Message}");
        }
    }

    /// <summary>
    /// Liefert alle aktuell auf der MainPage registrierten Aktionstypen.
    /// </summary>
    public IReadOnlyList<ClientActionDescriptor> GetRegisteredActions()
    {
        var allActions = new Dictionary<string, ClientActionDescriptor>(StringComparer.OrdinalIgnoreCase);

        foreach (var descriptor in _registry.GetAllDescriptors())
        {
            // Keys are case-insensitive. A fallback descriptor with the same name, ignoring case,
            // replaces the registry one because it is written second.
            allActions[descriptor.ActionName] = descriptor;
        }

        foreach (var descriptor in _automationFallback.GetSupportedActions())
        {
            allActions[descriptor.ActionName] = descriptor;
        }

        return allActions.Values
            .OrderBy(x => x.ActionName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Prüft, ob ein Aktionsname auf der MainPage unterstützt wird.
    /// </summary>
    public bool IsActionKnown(string actionName)
    {
        return _registry.IsRegistered(actionName)
               || _automationFallback.IsKnownAction(actionName);
    }

    /// <summary>
    /// Liefert alle registrierten Handler-Keys.
    /// </summary>
    public IReadOnlyList<string> GetRegisteredHandlerKeys()
    {
        var handlerKeys = _registry.GetRegisteredHandlerKeys().ToList();

        // A fallback key of "none" (any casing) or blank marks the null fallback and is left out
        // of the list.
        if (!string.IsNullOrWhiteSpace(_automationFallback.FallbackKey)
            && !string.Equals(_automationFallback.FallbackKey, "none", StringComparison.OrdinalIgnoreCase))
        {
            handlerKeys.Add(_automationFallback.FallbackKey);
        }

        return handlerKeys
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

/// <summary>
/// The host's execution context: the request with the live MainPage, the context store and the
/// access policy the handlers and automation targets of this client need.
/// </summary>
public sealed class ClientActionExecutionContext : IClientActionExecutionContext
{
    public ClientActionRequest Request { get; init; } = new();
    public MainPage? MainPage { get; init; }
    public IAssistantContextStore? ContextStore { get; init; }
    public AssistantClientAccessPolicy? Policy { get; init; }
    public IServiceProvider? Services { get; init; }
    public CancellationToken CancellationToken { get; init; }

    public IReadOnlyDictionary<string, object?> Parameters => Request.Parameters;

    public bool HasParameter(string key) => Request.Parameters.ContainsKey(key);

    /// <summary>
    /// The parameter as trimmed text; null when it is missing, null or blank.
    /// </summary>
    public string? GetString(string key)
        => Request.Parameters.TryGetValue(key, out var value) && value?.ToString()?.Trim() is { Length: > 0 } text ? text : null;

    /// <summary>
    /// The last published client context, or an empty one when no store is attached.
    /// </summary>
    public FireDB.KIAvatar.Context.ClientContextSnapshot GetCurrentContext()
        => ContextStore?.GetCurrent() ?? new FireDB.KIAvatar.Context.ClientContextSnapshot();
}

/// <summary>
/// The action catalog of the main window: the handlers this client registers for its host actions.
/// </summary>
public static class ClientActionCatalogBuilder
{
    public static ClientActionRegistry BuildDefault()
    {
        var registry = new ClientActionRegistry();
        registry.RegisterHandler(new NavigationClientActionHandler());
        return registry;
    }
}
