// Stand-in for the Windows host's element handlers: minimal handlers with a MauiContext for the
// application, its windows, pages and views (nothing is drawn). They answer the commands MAUI sends to a
// platform (stack navigation, scrolling, open/close/activate window, quit); the services they hand out carry
// the host's keyed dialog delegates.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Handlers;

namespace FireDB.Host;

/// <summary>Handler of the application and its windows.</summary>
internal sealed class HostElementHandler(CommandMapper<IElement, HostElementHandler> commands)
    : ElementHandler<IElement, object>(new PropertyMapper<IElement, HostElementHandler>(), commands)
{
    protected override object CreatePlatformElement() => new();
}

/// <summary>Handler of a page or view; the commands that wait for the platform are answered at once.</summary>
internal sealed class HostViewHandler(CommandMapper<IView, HostViewHandler> commands)
    : ViewHandler<IView, object>(new PropertyMapper<IView, HostViewHandler>(), commands)
{
    protected override object CreatePlatformView() => new();
}

/// <summary>
/// The services a handler's MauiContext hands out: the app's own, plus the host's keyed services
/// (the dialog delegates AlertManager looks up under "Microsoft.Maui.Controls.Display...").
/// </summary>
internal sealed class HostServices(IServiceProvider app, IServiceProvider host)
    : IServiceProvider, IKeyedServiceProvider, ISupportRequiredService
{
    public object? GetService(Type serviceType) => app.GetService(serviceType);

    public object GetRequiredService(Type serviceType) => app.GetRequiredService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) =>
        ((IKeyedServiceProvider)host).GetKeyedService(serviceType, serviceKey)
        ?? (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey)
        ?? throw new InvalidOperationException($"No service for type '{serviceType}' with key '{serviceKey}'.");
}

/// <summary>The platform application MAUI code reaches through IPlatformApplication.Current.</summary>
internal sealed class HostPlatformApplication(IServiceProvider services) : IPlatformApplication
{
    public IServiceProvider Services { get; } = services;
    public IApplication Application { get; set; } = null!;
}
