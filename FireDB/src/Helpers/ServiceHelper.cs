/*
 * Static access point to the app's IServiceProvider, which Initialize must store before use. Until
 * then the required lookups throw InvalidOperationException, while GetService returns null or
 * default. A later Initialize call replaces the stored provider.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace FireDB.Helpers;

public static class ServiceHelper
{
    private static IServiceProvider? _services;

    public static void Initialize(IServiceProvider services)
    {
        // A null provider throws before the assignment, so any earlier provider stays in place.
        _services = services ?? throw new ArgumentNullException(nameof(services));
    }

    private static IServiceProvider ServicesOrThrow()
    {
        return _services ?? throw new InvalidOperationException(
            "Service provider not initialized. Call ServiceHelper.Initialize(app.Services) in MauiProgram.");
    }

    public static T GetRequiredService<T>() where T : notnull
        => ServicesOrThrow().GetRequiredService<T>();

    public static T? GetService<T>()
        => _services is null ? default : _services.GetService<T>();

    public static object GetRequiredService(Type serviceType)
    {
        if (serviceType is null) throw new ArgumentNullException(nameof(serviceType));
        return ServicesOrThrow().GetRequiredService(serviceType);
    }

    public static object? GetService(Type serviceType)
    {
        // A null type throws even before initialization, unlike the generic GetService.
        if (serviceType is null) throw new ArgumentNullException(nameof(serviceType));
        return _services?.GetService(serviceType);
    }
}
