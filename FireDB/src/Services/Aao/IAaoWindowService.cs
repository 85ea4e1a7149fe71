using System.Threading.Tasks;
using FireDB.ViewModels.Aao;
using Microsoft.Maui.Graphics;

namespace FireDB.Services.Aao;

/// <summary>
/// Abstrahiert das plattformabhängige Öffnen und Aktivieren des einzigen AAO-Hauptfensters.
/// </summary>
public interface IAaoWindowService
{
    /// <summary>
    /// This needs the MainPage instance, unlike the shift planning window service.
    /// </summary>
    Task<bool> OpenOrActivateAsync(MainPage mainPage);

    Task CloseAsync();
}

/// <summary>
/// Opens the AAO (View_AAO) in its own window, at most one at a time; a second request activates
/// the open window. Without the right to read the AAO nothing opens and false is returned.
/// </summary>
public sealed class AaoWindowService(IAccessContextService access) : IAaoWindowService
{
    private Microsoft.Maui.Controls.Window? window;

    public Task<bool> OpenOrActivateAsync(MainPage mainPage)
    {
        if (!access.CanAccess(FireDB.Shared.Constants.AccessTargets.AaoRead)) return Task.FromResult(false);
        var app = Microsoft.Maui.Controls.Application.Current;
        if (app is null) return Task.FromResult(false);
        if (window is not null && app.Windows.Contains(window)) { app.ActivateWindow(window); return Task.FromResult(true); }
        var title = "Alarm- und Ausrückeordnung";
        var opened = new Microsoft.Maui.Controls.Window(new Microsoft.Maui.Controls.ContentPage { Title = title, Content = new FireDB.Views.View_AAO(mainPage) }) { Title = title };
        opened.Destroying += (_, _) => { if (window == opened) window = null; };
        window = opened;
        app.OpenWindow(opened);
        return Task.FromResult(true);
    }

    public Task CloseAsync()
    {
        if (window is not null) Microsoft.Maui.Controls.Application.Current?.CloseWindow(window);
        window = null;
        return Task.CompletedTask;
    }
}
