/*
 * Extension methods that register data-store classes with dependency injection. Each store gets a
 * typed HttpClient whose base address comes from AppConfig and which runs two message handlers. An
 * IDataStoreStringId alias forwards to the concrete store. AddFireDbEntityStore builds on
 * AddFireDbHttpStore and wraps the store in a singleton cache when a TTL is given.
 * AddFireDbEntityAlias decides how to register by inspecting TStore's constructors.
 */
using FireDB.Net;
using Microsoft.Extensions.DependencyInjection;

namespace FireDB.Services;

public static class StoreRegistrationExtensions
{
    /// <summary>
    /// Registriert den HTTP-Client für einen DataStore (Basisadresse aus AppConfig).
    /// </summary>
    public static IHttpClientBuilder AddFireDbHttpStore<TStore>(this IServiceCollection services)
        where TStore : class
    {
        // The handlers run in the order they are added, so ClientIdHeaderHandler is the outer
        // handler and sees each request before JournalHttpMessageHandler does.
        return services.AddHttpClient<TStore>(c =>
        {
            c.BaseAddress = Config.AppConfig.GetApiBaseUri();
        })
        .AddHttpMessageHandler<ClientIdHeaderHandler>()
        .AddHttpMessageHandler<JournalHttpMessageHandler>();
    }

    /// <summary>
    /// HTTP-Store + IDataStoreStringId (optional Cache).
    /// </summary>
    public static IHttpClientBuilder AddFireDbEntityStore<TStore, TRead, TCreate, TUpdate>(
        this IServiceCollection services,
        TimeSpan? cacheTtl = null)
        where TStore : class, IDataStoreStringId<TRead, TCreate, TUpdate>
    {
        var httpBuilder = services.AddFireDbHttpStore<TStore>();
        // Only a non-null TTL turns caching on. The singleton factory resolves one TStore from the
        // root provider, and the decorator keeps that store instance for as long as it lives.
        if (cacheTtl is { } ttl)
        {
            services.AddSingleton<IDataStoreStringId<TRead, TCreate, TUpdate>>(sp =>
                new CachedStoreStringIdDecorator<TRead, TCreate, TUpdate>(
                    sp.GetRequiredService<TStore>(),
                    ttl));
        }
        else
        {
            // Without a TTL the interface is scoped and resolves the typed-client TStore each
            // scope.
            services.AddScoped<IDataStoreStringId<TRead, TCreate, TUpdate>>(sp =>
                sp.GetRequiredService<TStore>());
        }

        return httpBuilder;
    }

    /// <summary>
    /// Registriert den konkreten Store als Scoped und (falls vorhanden) als IDataStoreStringId.
    /// </summary>
    public static IServiceCollection AddFireDbEntityAlias<TStore, TRead, TCreate, TUpdate>(
        this IServiceCollection services) where TStore : class, IDataStoreStringId<TRead, TCreate, TUpdate>
    {
        // A store with an HttpClient constructor parameter must already be registered as a typed
        // client, because only the alias is added here and GetRequiredService throws otherwise.
        // Other stores are registered as scoped services built by ActivatorUtilities.
        if (UsesTypedHttpClient<TStore>())
        {
            services.AddScoped<IDataStoreStringId<TRead, TCreate, TUpdate>>(sp =>
                sp.GetRequiredService<TStore>());
        }
        else
        {
            services.AddScoped<TStore>(sp => ActivatorUtilities.CreateInstance<TStore>(sp));
            services.AddScoped<IDataStoreStringId<TRead, TCreate, TUpdate>>(sp =>
                sp.GetRequiredService<TStore>());
        }
        return services;
    }

    /// <summary>
    /// GetConstructors returns only public instance constructors, so this is true when any of them
    /// takes a parameter of exactly type HttpClient.
    /// </summary>
    private static bool UsesTypedHttpClient<TStore>()
    {
        return typeof(TStore).GetConstructors()
            .Any(ctor => ctor.GetParameters().Any(p => p.ParameterType == typeof(HttpClient)));
    }
}
