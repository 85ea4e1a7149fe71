/*
 * Tests for the assistant layer: the shell view, the action bus, the handler and target
 * registries, the null fallback, the context store and the runtime. Each test builds the real
 * classes directly or through AddKIAvatar and checks them through their public results. The fakes
 * at the end implement only what registration and lookup read, and their ExecuteAsync members
 * throw. Runtime, shell and context store are resolved from one provider, so a snapshot published
 * to the store and a state set on the shell are seen by the others.
 */
using FireDB.KIAvatar.Abstractions;
using FireDB.KIAvatar.Actions;
using FireDB.KIAvatar.Context;
using FireDB.KIAvatar.DependencyInjection;
using FireDB.KIAvatar.Models;
using FireDB.KIAvatar.Services;
using FireDB.KIAvatar.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Xunit;

namespace FireDB.Tests;

public class Part004Tests
{
    // Job: the assistant shell over the main page shows the runtime's state and the published context.
    [Fact]
    public void ShellView_ShowsRuntimeStateAndPublishedContext()
    {
        // The shell, store and runtime all come from this one provider, which lets the test
        // publish to the store and read the runtime after acting on the shell.
        var services = new ServiceCollection().AddKIAvatar(o => o.Mode = AssistantMode.Text).BuildServiceProvider();
        var shell = services.GetRequiredService<AssistantShellView>();
        services.GetRequiredService<IAssistantContextStore>().Publish(new ClientContextSnapshot
        {
            CurrentViewTitle = "Startseite",
            OpenPopups = ["Einstellungen"]
        });

        // One call both updates the runtime's state (checked below) and sets the status label,
        // which gets the "◉ " prefix before the given text.
        shell.ApplyAvatarSnapshot(AssistantState.Listening, "Hört zu");

        Assert.Equal(AssistantState.Listening, services.GetRequiredService<IAssistantRuntime>().State);
        Assert.Equal("◉ Hört zu", shell.FindByName<Label>("LblStatus").Text);
        // The context label joins the view title and the open popups as "View: <title> • Popup:
        // <popup>".
        Assert.Equal("View: Startseite • Popup: Einstellungen", shell.FindByName<Label>("LblContext").Text);
    }

    /// <summary>
    /// Name lookup on the bus ignores case, so "openview" is accepted, while "OpenPopup" and the
    /// empty name are answered with an unsuccessful result rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("openview", true)]
    [InlineData("OpenPopup", false)]
    [InlineData("", false)]
    public async Task ActionBus_AcceptsOnlyKnownActions(string actionName, bool accepted)
    {
        // With exactly one parameter, an accepted request is expected to report parameterCount 1
        // in its data.
        var request = new ClientActionRequest { ActionName = actionName, Parameters = { ["viewKey"] = "admin" } };

        var result = await new InMemoryAssistantActionBus().ExecuteAsync(request);

        Assert.Equal(accepted, result.Success);
        // The request id is echoed in both the success and the refusal result.
        Assert.Equal(request.RequestId, result.RequestId);
        if (accepted)
            Assert.Equal(1, result.Data["parameterCount"]);
        else
            Assert.Equal($"Unbekannte Aktion: {actionName}", result.Message);
    }

    [Fact]
    public async Task ActionBus_AcceptsEveryRegistryAction()
    {
        var bus = new InMemoryAssistantActionBus();
        // Keeps the bus and the default registry in step: every action the registry lists must
        // also succeed on the bus, and the action name is the failure message.
        foreach (var action in new DefaultAssistantActionRegistry().GetAll())
            Assert.True((await bus.ExecuteAsync(new ClientActionRequest { ActionName = action.Name })).Success, action.Name);
    }

    [Fact]
    public void ActionRegistry_NormalizesDescriptorsAndLastHandlerWins()
    {
        // The first handler's descriptor has no HandlerKey, so registration fills in "nav". The
        // second handler claims the same action in different case with its own descriptor key
        // "own".
        var registry = new ClientActionRegistry();
        var first = new FakeHandler("nav", new ClientActionDescriptor
        {
            ActionName = "OpenView",
            Parameters = new Dictionary<string, string> { ["viewKey"] = "Ziel" }
        });
        var second = new FakeHandler("other", new ClientActionDescriptor { ActionName = "openview", HandlerKey = "own" });
        registry.RegisterHandler(first);

        // Lookups ignore case for action names and, as the VIEWKEY check shows, for parameter keys
        // too.
        Assert.True(registry.TryGetDescriptor("OPENVIEW", out var descriptor));
        Assert.Equal("nav", descriptor!.HandlerKey);
        Assert.True(descriptor.Parameters.ContainsKey("VIEWKEY"));
        // The tool name is "client.action." followed by the action name as first written, so
        // "OpenView" keeps its casing.
        Assert.Equal("client.action.OpenView", descriptor.ToAssistantToolDescriptor().Name);

        // Registering a second handler for the same action replaces the first without error.
        registry.RegisterHandler(second);
        Assert.True(registry.TryGetHandler("OpenView", out var handler));
        Assert.Same(second, handler);
        // Handler keys are listed in registration order and come from each handler's HandlerKey,
        // so "other" is listed and "own" is not.
        Assert.Equal(["nav", "other"], registry.GetRegisteredHandlerKeys());
        Assert.False(registry.IsRegistered(" "));
    }

    /// <summary>
    /// Both rows throw. With a blank handler key nothing is kept. With key "nav" and an empty
    /// action name, no descriptor is kept, yet "nav" still appears among the registered handler
    /// keys.
    /// </summary>
    [Theory]
    [InlineData(" ", "OpenView", false)]
    [InlineData("nav", "", true)]
    public void ActionRegistry_RefusesBlankHandlerKeyOrActionName(string handlerKey, string actionName, bool keyKept)
    {
        var registry = new ClientActionRegistry();

        Assert.Throws<InvalidOperationException>(() =>
            registry.RegisterHandler(new FakeHandler(handlerKey, new ClientActionDescriptor { ActionName = actionName })));

        Assert.Empty(registry.GetAllDescriptors());
        Assert.Equal(keyKept, registry.GetRegisteredHandlerKeys().Contains(handlerKey));
    }

    /// <summary>
    /// Only a target with a non-empty key and a non-blank action name registers. An empty key, a
    /// blank or null action name, or a null descriptor throws InvalidOperationException.
    /// </summary>
    [Theory]
    [InlineData("login", "legacy.login.logout", true)]
    [InlineData("", "legacy.login.logout", false)]
    [InlineData("login", " ", false)]
    [InlineData("login", null, false)]
    public void TargetRegistry_RegistersOnlyValidTargets(string targetKey, string? actionName, bool allowed)
    {
        var registry = new ClientAutomationTargetRegistry();
        // A null action name stands for a target with no descriptor at all.
        var target = new FakeTarget(targetKey, actionName is null ? null! : new ClientActionDescriptor { ActionName = actionName });

        if (allowed)
            registry.Register(target);
        else
            Assert.Throws<InvalidOperationException>(() => registry.Register(target));

        // Lookup by action name ignores case, so the upper-case name finds the target registered
        // as "legacy.login.logout".
        Assert.Equal(allowed, registry.TryGetByActionName("LEGACY.LOGIN.LOGOUT", out var found));
        Assert.Equal(allowed ? target : null, found);
        Assert.Equal(allowed ? 1 : 0, registry.GetRegisteredTargetKeys().Count);
    }

    /// <summary>
    /// The null fallback reports every request as not handled, with a failed result that still
    /// carries the request id, and knows no action names.
    /// </summary>
    [Fact]
    public async Task NullFallback_HandlesNothing()
    {
        var request = new ClientActionRequest { ActionName = "legacy.support.open" };

        var outcome = await NullClientAutomationFallback.Instance.TryExecuteAsync(new FakeContext(request));

        Assert.False(outcome.Handled);
        Assert.False(outcome.Result.Success);
        Assert.Equal(request.RequestId, outcome.Result.RequestId);
        Assert.False(NullClientAutomationFallback.Instance.IsKnownAction(request.ActionName));
    }

    /// <summary>
    /// The store copies the snapshot on Publish and again on GetCurrent. Adding to the published
    /// list afterwards and clearing a returned list both leave the stored list as ["GoHome"].
    /// Before any publish, GetCurrent returns a snapshot with a null view key.
    /// </summary>
    [Fact]
    public void ContextStore_KeepsItsOwnCopy()
    {
        var store = new InMemoryAssistantContextStore();
        Assert.Null(store.GetCurrent().CurrentViewKey);
        var published = new ClientContextSnapshot { CurrentViewKey = "admin", AllowedActions = ["GoHome"] };

        store.Publish(published);
        published.AllowedActions.Add("OpenAdmin");
        store.GetCurrent().AllowedActions.Clear();

        var current = store.GetCurrent();
        Assert.Equal("admin", current.CurrentViewKey);
        Assert.Equal(["GoHome"], current.AllowedActions);
        Assert.Throws<ArgumentNullException>(() => store.Publish(null!));
    }

    /// <summary>
    /// A new runtime is Offline with "Noch nicht initialisiert". SetStateAsync changes state and
    /// text together. The context is read from the store on each call, so a snapshot published
    /// after the state change is still seen.
    /// </summary>
    [Fact]
    public async Task Runtime_ChangesStateAndStatusTogether()
    {
        var store = new InMemoryAssistantContextStore();
        var runtime = new AssistantRuntime(store, new DefaultAssistantToolCatalog());
        Assert.Equal(AssistantState.Offline, runtime.State);
        Assert.Equal("Noch nicht initialisiert", runtime.StatusText);

        await runtime.SetStateAsync(AssistantState.Thinking, "Denkt");
        store.Publish(new ClientContextSnapshot { CurrentViewKey = "main" });

        Assert.Equal(AssistantState.Thinking, runtime.State);
        Assert.Equal("Denkt", runtime.StatusText);
        Assert.Equal("main", runtime.GetClientContext().CurrentViewKey);
        // The default tool catalog must offer client.invoke_action marked as needing confirmation.
        Assert.Contains(runtime.GetTools(), t => t.Name == "client.invoke_action" && t.RequiresConfirmation);
    }

    /// <summary>
    /// CanHandle always answers true and ExecuteAsync throws, because these tests only exercise
    /// registration and lookup.
    /// </summary>
    private sealed class FakeHandler(string key, params ClientActionDescriptor[] actions) : IClientActionHandler
    {
        public string HandlerKey => key;
        public IReadOnlyList<ClientActionDescriptor> GetSupportedActions() => actions;
        public bool CanHandle(string actionName) => true;
        public Task<ClientActionResult> ExecuteAsync(IClientActionExecutionContext context) => throw new NotSupportedException();
    }

    private sealed class FakeTarget(string key, ClientActionDescriptor descriptor) : IClientAutomationTarget
    {
        public string TargetKey => key;
        public ClientActionDescriptor Descriptor => descriptor;
        public Task<ClientActionResult> ExecuteAsync(IClientActionExecutionContext context, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Gives the fallback a request and nothing else: no parameter lookups and no cancellation.
    /// </summary>
    private sealed class FakeContext(ClientActionRequest request) : IClientActionExecutionContext
    {
        public ClientActionRequest Request => request;
        public CancellationToken CancellationToken => default;
        public string? GetString(string key) => null;
        public bool HasParameter(string key) => false;
        public IReadOnlyDictionary<string, object?> Parameters => request.Parameters;
    }
}
