using FELIS.Module.Services;
using FireDB.Shared.Services.Pdf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace FELIS.Module;

/// <summary>
/// Registers the module's own services. The host registers its stores, API clients and bridge
/// after this call; a later registration of the same service wins.
/// </summary>
public static class FelisServiceCollectionExtensions
{
    public static IServiceCollection AddFelisModule(this IServiceCollection services)
    {
        // The embedded PDF viewer exists only on Windows (Platforms/Windows); elsewhere opening a
        // plan reports that the viewer is unavailable.
        services.TryAddSingleton<IPdfDocumentService, UnavailablePdfDocumentService>();
        return services;
    }
}
