using Microsoft.Maui.Controls;

namespace FireDB.Services.Platform;

/// <summary>
/// One companion window of the app (PIM, AAO, shift planning, vehicle tableau): opened once in a
/// second MAUI window through Application.OpenWindow, brought forward while it is open, and
/// forgotten (with the closed callback) once it closes.
/// </summary>
internal sealed class SecondaryWindow
{
    private Window? _window;
    private Action? _closed;

    public bool IsOpen => _window is not null;

    /// <summary>True when a new window was opened, false when the open one was brought forward.</summary>
    public bool OpenOrActivate(Func<Page> createPage, string title, Action? closed = null)
    {
        var app = Application.Current ?? throw new InvalidOperationException("Die Anwendung läuft nicht.");
        if (_window is not null)
        {
            app.ActivateWindow(_window);
            return false;
        }

        var window = new Window(createPage()) { Title = title };
        window.Destroying += (_, _) => Forget(window);
        _window = window;
        _closed = closed;
        app.OpenWindow(window);
        return true;
    }

    public void Close()
    {
        if (_window is not { } window)
            return;
        Forget(window);
        Application.Current?.CloseWindow(window);
    }

    private void Forget(Window window)
    {
        if (!ReferenceEquals(_window, window))
            return;
        _window = null;
        var closed = _closed;
        _closed = null;
        closed?.Invoke();
    }
}
