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
/// Opens the AAO (View_AAO) in its own window, or brings it forward; false without the right to
/// read the AAO.
/// </summary>
public sealed class AaoWindowService(IAccessContextService access) : IAaoWindowService
{
    private readonly FireDB.Services.Platform.SecondaryWindow _window = new();

    public Task<bool> OpenOrActivateAsync(MainPage mainPage)
    {
        if (!access.CanAccess(FireDB.Shared.Constants.AccessTargets.AaoRead))
            return Task.FromResult(false);
        _window.OpenOrActivate(
            () => new Microsoft.Maui.Controls.ContentPage { Title = "Alarm- und Ausrückeordnung", Content = new FireDB.Views.View_AAO(mainPage) },
            "Alarm- und Ausrückeordnung");
        return Task.FromResult(true);
    }

    public Task CloseAsync()
    {
        _window.Close();
        return Task.CompletedTask;
    }
}
