using FireDB.Views.Platform;
using Microsoft.Extensions.DependencyInjection;

namespace FireDB.Services.Platform;

/// <summary>Opens the vehicle tableau in its own window, or brings it forward.</summary>
public sealed class VehicleTableauWindowService(IServiceProvider services) : IVehicleTableauWindowService
{
    private readonly SecondaryWindow _window = new();

    public void OpenOrActivate()
        => _window.OpenOrActivate(() => ActivatorUtilities.CreateInstance<VehicleTableauPage>(services), "Fahrzeugtableau");
}
