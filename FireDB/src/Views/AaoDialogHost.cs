/*
 * Finds the page of the open window whose page tree contains a View_AAO, so AAO dialogs can be
 * shown there. Current throws InvalidOperationException when there are no windows or none contains
 * the view.
 */
namespace FireDB.Views;

internal static class AaoDialogHost
{
    public static Page Current
    {
        get
        {
            var windows = Application.Current?.Windows;
            if (windows is null)
                throw new InvalidOperationException("Keine FireDB-Fenster verfügbar.");

            // Returns the window's root page, which may be a NavigationPage rather than the page
            // that holds the view.
            return windows.Select(x => x.Page)
                       .FirstOrDefault(ContainsAaoView)
                   ?? throw new InvalidOperationException("Das AAO-Fenster ist nicht verfügbar.");
        }
    }

    private static bool ContainsAaoView(Page? page)
    {
        if (page is null)
            return false;

        if (page is ContentPage contentPage && ContainsAaoView(contentPage.Content))
            return true;

        if (page is NavigationPage navigationPage)
            return navigationPage.Navigation.NavigationStack.Any(ContainsAaoView);

        return false;
    }

    private static bool ContainsAaoView(View? view)
    {
        if (view is null)
            return false;

        if (view is View_AAO)
            return true;

        // The search descends only through ContentView, Border, ScrollView and Layout children;
        // any other view counts as no match.
        return view switch
        {
            ContentView contentView => ContainsAaoView(contentView.Content),
            Border border => ContainsAaoView(border.Content),
            ScrollView scrollView => ContainsAaoView(scrollView.Content),
            Layout layout => layout.Children.OfType<View>().Any(ContainsAaoView),
            _ => false,
        };
    }
}
