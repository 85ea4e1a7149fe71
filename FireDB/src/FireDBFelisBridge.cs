/*
 * Lets the FELIS module reach the host app: a message appears as a modal alert on the page
 * currently shown, and opening a member only shows the requested id in such an alert.
 */
using FELIS.Module;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace FireDB;

public class FireDBFelisBridge : IFelisHostBridge
{
    public async Task ShowToastAsync(string message)
    {
        var msg = message ?? "";

        // The alert is raised on the main thread because pages may only be touched there; when no
        // page is found, nothing is shown.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var page = GetHostPage();
            if (page is null)
                return;

            await page.DisplayAlert("FireDB", msg, "OK");
        });
    }

    public Task OpenMitgliedAsync(string mitgliedId)
    {
        return ShowToastAsync("FireDB soll Mitglied öffnen: " + mitgliedId);
    }

    private static Page? GetHostPage()
    {
        var app = Application.Current;
        if (app is null)
            return null;

        // Takes the first window that has a page, then steps one level into a Shell, navigation,
        // tabbed or flyout container, falling back to the container itself.
        var window = app.Windows?.FirstOrDefault(w => w?.Page is not null);
        var page = window?.Page;
        if (page is null)
            return null;

        if (page is Shell shell)
            return shell.CurrentPage ?? shell;

        if (page is NavigationPage navigationPage)
            return navigationPage.CurrentPage ?? navigationPage;

        if (page is TabbedPage tabbedPage)
            return tabbedPage.CurrentPage ?? tabbedPage;

        if (page is FlyoutPage flyoutPage)
            return flyoutPage.Detail ?? page;

        return page;
    }
}
