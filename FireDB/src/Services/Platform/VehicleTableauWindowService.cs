using FireDB.Views.Platform;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace FireDB.Services.Platform;

/// <summary>
/// Opens the vehicle tableau (VehicleTableauPage) in its own window, at most one at a time; a
/// second request activates the open window.
/// </summary>
public sealed class VehicleTableauWindowService(IServiceProvider services) : IVehicleTableauWindowService
{
    private Window? window;

    public void OpenOrActivate()
    {
        var app = Application.Current ?? throw new InvalidOperationException("Keine MAUI-Anwendung aktiv.");
        if (window is not null && app.Windows.Contains(window)) { app.ActivateWindow(window); return; }
        var opened = new Window(ActivatorUtilities.CreateInstance<VehicleTableauPage>(services)) { Title = "Fahrzeugtableau" };
        opened.Destroying += (_, _) => { if (window == opened) window = null; };
        window = opened;
        app.OpenWindow(opened);
    }
}
