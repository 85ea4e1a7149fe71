/*
 * Registers the PIM module's services as singletons; the TryAdd forms keep any existing
 * registration, so repeated calls add nothing twice.
 */
using FireDB.PIM.Hosting;
using FireDB.PIM.Navigation;
using FireDB.PIM.Tasks;
using FireDB.Shared.Navigation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace FireDB.PIM.DependencyInjection;

public static class PimServiceCollectionExtensions
{
    public static IServiceCollection AddPimModule(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.TryAddSingleton<PimModuleDescriptor>();
        services.TryAddSingleton<IPimWorkspaceFactory, PimWorkspaceFactory>();
        // Joins any other IResourceNavigationHandler registrations instead of replacing them; only
        // this exact service and implementation pair is deduplicated.
        services.TryAddEnumerable(ServiceDescriptor
            .Singleton<IResourceNavigationHandler, PimResourceNavigationHandler>());
        services.TryAddSingleton<PlatformUserTaskController>();
        return services;
    }
}
