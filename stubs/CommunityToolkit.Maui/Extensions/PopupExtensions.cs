// Stand-in for CommunityToolkit.Maui (not served here): showing popups from a page or navigation.
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Extensions;

public static class PopupExtensions
{
    /// <summary>
    /// Shows the popup without waiting for it to close.
    /// </summary>
    public static void ShowPopup(this Page page, View view, PopupOptions? options = null)
        => _ = page.ShowPopupAsync(view, options);

    public static Task<IPopupResult> ShowPopupAsync(this Page page, View view, PopupOptions? options = null, CancellationToken token = default)
        => page.Navigation.ShowPopupAsync(view, options, token);

    public static Task<IPopupResult<T>> ShowPopupAsync<T>(this Page page, View view, PopupOptions? options = null, CancellationToken token = default)
        => page.Navigation.ShowPopupAsync<T>(view, options, token);

    public static async Task<IPopupResult> ShowPopupAsync(this INavigation navigation, View view, PopupOptions? options = null, CancellationToken token = default)
        => await navigation.ShowPopupAsync<object?>(view, options, token);

    /// <summary>
    /// Pushes the popup as a modal page and completes when it is closed or dismissed. A view that
    /// is not a Popup is wrapped in one.
    /// </summary>
    public static async Task<IPopupResult<T>> ShowPopupAsync<T>(this INavigation navigation, View view, PopupOptions? options = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(view);
        var popup = view as Popup ?? new Popup { Content = view };
        var page = new PopupPage(popup, options);

        await navigation.PushModalAsync(page, false);
        popup.RaiseOpened();

        using (token.Register(() => _ = page.CloseAsync(null, dismissed: true, CancellationToken.None)))
        {
            var (result, dismissed) = await page.Completion;
            return new PopupResult<T>(result is T typed ? typed : default, dismissed);
        }
    }
}
