/*
 * Builds an async Loaded handler that applies the shift-planning fullscreen theme, then
 * initializes the view, then attaches refreshing.
 */
using Microsoft.Maui.Controls;
using FireDB.Services.Platform;

namespace FireDB.Views;

public sealed partial class View_ShiftPlanning : ContentView, IDisposable
{
    private EventHandler CreateLoadedHandler(IFullscreenThemeProvider themeProvider) => async (_, _) =>
    {
        // Any exception from the async apply falls back to the synchronous Apply with the same
        // key.
        try { await themeProvider.ApplyAsync("fullscreen.shiftplanning"); }
        catch { themeProvider.Apply("fullscreen.shiftplanning"); }

        // Awaited first, so refreshing is attached only after initialization finishes.
        await InitializeAsync();
        AttachRefresh();
    };
}
