/*
 * Registers the assistant with dependency injection. It adds one options object, built and
 * configured at once, plus singleton implementations of five abstractions and a transient shell
 * view.
 */
using FireDB.KIAvatar.Abstractions;
using FireDB.KIAvatar.Config;
using FireDB.KIAvatar.Services;
using FireDB.KIAvatar.UI.Views;
using Microsoft.Extensions.DependencyInjection;

namespace FireDB.KIAvatar.DependencyInjection;

public static class KIAvatarServiceCollectionExtensions
{
    public static IServiceCollection AddKIAvatar(
        this IServiceCollection services,
        Action<AssistantOptions>? configure = null)
    {
        // The configure delegate runs at registration time, not when services are resolved; every
        // consumer shares this one instance.
        var options = new AssistantOptions();
        configure?.Invoke(options);

        services.AddSingleton(options);

        services.AddSingleton<IAssistantContextStore, InMemoryAssistantContextStore>();
        services.AddSingleton<IAssistantToolCatalog, DefaultAssistantToolCatalog>();
        services.AddSingleton<IAssistantActionBus, InMemoryAssistantActionBus>();
        services.AddSingleton<IAssistantActionRegistry, DefaultAssistantActionRegistry>();
        services.AddSingleton<IAssistantRuntime, AssistantRuntime>();

        services.AddTransient<AssistantShellView>();

        return services;
    }
}
