/*
 * Finds the page currently on top of the app's UI and shows alerts, action sheets and popups on
 * it. GetHostPage takes either the first window that has a page or an element's parent chain, and
 * GetTopPage then descends through Shell, navigation, tabbed and flyout containers and the modal
 * stack to the innermost page. Each display method resolves that page, returns a default when
 * there is none, and runs the dialog through the page's dispatcher so it executes on that page's
 * UI thread.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using WinPage = Microsoft.Maui.Controls.Page;

namespace FireDB;

public static class UiHost
{
    public static WinPage? GetHostPage()
    {
        // If walking the hierarchy throws, the catch returns the window's root page without
        // descending into it.
        try
        {
            var win = Application.Current?.Windows?.FirstOrDefault(w => w?.Page != null);
            return GetTopPage(win?.Page);
        }
        catch
        {
            var win = Application.Current?.Windows?.FirstOrDefault(w => w?.Page != null);
            return win?.Page;
        }
    }

    /// <summary>
    /// Recursion stops at a page that is none of the four container types and has no other modal
    /// above it; a container with no current child returns itself.
    /// </summary>
    private static WinPage? GetTopPage(WinPage? page)
    {
        if (page is null)
            return null;

        if (page is Shell shell)
        {
            var current = shell.CurrentPage;
            if (current != null)
                return GetTopPage(current);
            return shell;
        }

        if (page is NavigationPage nav)
        {
            // Falls back to the last entry of the navigation stack, then returns the navigation
            // page itself when neither gives a page.
            var current = nav.CurrentPage ?? nav.Navigation?.NavigationStack?.LastOrDefault();
            return current is null || current == nav ? nav : GetTopPage(current);
        }

        if (page is TabbedPage tabbed)
        {
            return tabbed.CurrentPage is null ? tabbed : GetTopPage(tabbed.CurrentPage);
        }

        if (page is FlyoutPage flyout)
        {
            return flyout.Detail is null ? flyout : GetTopPage(flyout.Detail);
        }

        // Only non-container pages check the modal stack, and the modal != page test stops endless
        // recursion when the page is itself the top modal.
        var modal = page.Navigation?.ModalStack?.LastOrDefault();
        if (modal != null && modal != page)
        {
            return GetTopPage(modal);
        }

        return page;
    }

    public static WinPage? GetHostPage(Element owner)
    {
        try
        {
            // The loop starts with owner itself, so a page passed in resolves from that page.
            for (var current = owner; current is not null; current = current.Parent)
            {
                if (current is WinPage winPage)
                    return GetTopPage(winPage);
            }

            // Reached only when no ancestor is a page, such as a view not yet in a page but
            // attached to a window.
            if (owner is VisualElement view && view.Window?.Page is not null)
                return GetTopPage(view.Window.Page);

            return GetHostPage();
        }
        catch
        {
            return GetHostPage();
        }
    }

    public static async Task DisplayAlertAsync(string title, string message, string cancel = "OK")
    {
        var page = GetHostPage();
        if (page is null)
            return;

        await page.Dispatcher.DispatchAsync(async () => { await page.DisplayAlert(title, message, cancel); });
    }

    public static async Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel)
    {
        var page = GetHostPage();
        // With no page to show on, the result is false, the same as the user picking cancel.
        if (page is null)
            return false;

        return await page.Dispatcher.DispatchAsync(() => page.DisplayAlert(title, message, accept, cancel));
    }

    public static async Task<string> DisplayActionSheetAsync(
        string title,
        string cancel,
        string? destruction,
        params string[] buttons)
    {
        var page = GetHostPage();
        // With no page, the cancel text is returned as though the user had dismissed the sheet.
        if (page is null)
            return cancel;

        return await page.Dispatcher.DispatchAsync(
            () => page.DisplayActionSheet(title, cancel, destruction, buttons));
    }

    public static async Task ShowPopupAsync(Popup popup)
    {
        var page = GetHostPage();
        if (page is null)
            return;

        await page.Dispatcher.DispatchAsync(async () => { await page.ShowPopupAsync(popup); });
    }
}
