/*
 * Derives the media portal address from configuration, shows it or a failure message when the view
 * is built, and opens it in the system browser on click; MainPage is kept only for alerts.
 */
using FireDB.Config;
using Microsoft.Maui.ApplicationModel;

namespace FireDB.Views.ViewsFunktionsbereich;

public partial class View_Pressesprecher : ContentView
{
    private readonly MainPage _mainPage;

    public View_Pressesprecher(MainPage mainPage)
    {
        InitializeComponent();
        _mainPage = mainPage;

        var portalUri = AppConfig.GetMediaPortalUri();
        // Enabled only if an address was derived at construction.
        OpenPortalButton.IsEnabled = portalUri != null;
        PortalStatusLabel.Text = portalUri == null
            ? "Die Medienportal-Adresse konnte nicht aus der FireDB-Serveradresse abgeleitet werden."
            : $"Aus FireDB-Serveradresse abgeleitet: {portalUri}";
    }

    private async void OpenPortalButton_Clicked(object sender, EventArgs e)
    {
        // Looked up again rather than cached, so a null here still gets an alert.
        var portalUri = AppConfig.GetMediaPortalUri();
        if (portalUri == null)
        {
            await _mainPage.DisplayAlert(
                "Medienportal",
                "Die Portal-Domain ist noch nicht konfiguriert.",
                "OK");
            return;
        }

        await Browser.Default.OpenAsync(portalUri, BrowserLaunchMode.SystemPreferred);
    }
}
