using FireDB.Helpers;
using FireDB.Services.GetraenkeStore;

namespace FireDB.Views;

/// <summary>
/// The admin menu's "Verbrauch": books consumption (service, vehicle, event, donation) from the
/// beverage stock, the one consumption the app's stores keep (GetraenkeVerbrauchStore). It hosts
/// View_GetraenkeLagerverwaltung with the registered stores, as Popup_GetraenkeLagerverwaltung does.
/// </summary>
public sealed class View_Verbrauch : ContentView
{
    public View_Verbrauch(MainPage mainPage)
    {
        Content = new View_GetraenkeLagerverwaltung(
            ServiceHelper.GetRequiredService<GetraenkeLagerStore>(),
            ServiceHelper.GetRequiredService<GetraenkeVerbrauchStore>());
    }
}
