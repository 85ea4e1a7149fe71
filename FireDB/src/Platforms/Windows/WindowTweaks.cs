/*
 * On Windows, turns the MAUI window into a fixed-size window that fills the work area of its
 * display. It resolves the native WinUI window, its handle and its AppWindow, switches to the
 * overlapped presenter with border and title bar kept, turns off resizing and maximizing, then
 * moves and resizes the window to the work area. Any exception ends the method silently.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.Windows.ApplicationModel.Resources;
using WinRT.Interop;

namespace Platforms.Windows;

internal static class WindowTweaks
{
    public static void ApplyFullScreenNoResize(Microsoft.Maui.Controls.Window mauiWindow)
    {
        try
        {
            // MAUI-Window -> WinUI Window
            var winuiWindow = mauiWindow?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
            // Before a handler is attached there is no native window, so the call does nothing and
            // can take effect on a later handler change.
            if (winuiWindow == null)
                return;

            var hwnd = WindowNative.GetWindowHandle(winuiWindow);
            if (hwnd == IntPtr.Zero)
                return;

            var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = AppWindow.GetFromWindowId(windowId);

            // If the window lies on no display, the primary display is used.
            var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);

            // 1) "Vollbild im normalen Fenstermodus":
            // Overlapped + Maximizable false (nicht auto-maximieren)
            appWindow.SetPresenter(AppWindowPresenterKind.Overlapped);

            if (appWindow.Presenter is OverlappedPresenter op)
            {
                op.SetBorderAndTitleBar(true, true);

                // Fixe Größe: kein Resize
                op.IsResizable = false;

                // Verhindert Maximize-Knopf / Auto-Maximize
                op.IsMaximizable = false;
                op.IsMinimizable = true;
            }

            // 2) Auf "Vollbild" skalieren: ganze Arbeitsfläche (abzgl. Taskleiste) nutzen
            var work = displayArea.WorkArea;
            appWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(work.X, work.Y, work.Width, work.Height));
        }
        catch (Exception)
        {
        }
    }
}
