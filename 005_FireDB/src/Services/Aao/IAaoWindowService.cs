using System.Threading.Tasks;
using FireDB.ViewModels.Aao;
using FireDB.Views.Aao;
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
