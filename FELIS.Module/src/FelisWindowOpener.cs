using Microsoft.Extensions.DependencyInjection;

namespace FELIS.Module;

/// <summary>
/// Opens the FELIS main page in a window of its own; while that window is open a second call
/// brings nothing new up.
/// </summary>
public static class FelisWindowOpener
{
    private static Window? _window;

    public static void Open(IServiceProvider services)
    {
        var app = Application.Current ?? throw new InvalidOperationException("Keine MAUI-Anwendung aktiv.");
        if (_window is not null && app.Windows.Contains(_window))
            return;

        _window = new Window(new NavigationPage(services.GetRequiredService<FelisMainPage>())) { Title = "FELIS" };
        _window.Destroying += (_, _) => _window = null;
        app.OpenWindow(_window);
    }
}
