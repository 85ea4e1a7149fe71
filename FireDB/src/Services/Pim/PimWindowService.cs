using FireDB.PIM.Hosting;
using FireDB.Shared.Constants;
using Microsoft.Maui.Controls;

namespace FireDB.Services.Pim;

/// <summary>
/// Opens procurement and inventory (the PIM workspace) in its own window, at most one at a time; a
/// second request activates the open window and navigates it. Without a login or without inventory
/// access nothing opens. The app creates it at its start, before a first run has stored the server
/// address, so it resolves the access context and the workspaces only when it opens.
/// </summary>
public sealed class PimWindowService(IServiceProvider services) : IPimWindowService
{
    private Window? window;
    private IPimWorkspaceSession? session;

    public bool IsOpen => window is not null && Application.Current?.Windows.Contains(window) == true;

    public Task<PimWindowOpenResult> OpenOrActivateAsync(PimNavigationRequest? request = null)
    {
        if (!SessionState.IsAuthenticated)
            return Task.FromResult(PimWindowOpenResult.DeniedUnauthenticated);
        var access = services.GetRequiredService<IAccessContextService>();
        if (!access.IsSystemAdmin && !access.CanAccess(AccessTargets.Inventory))
            return Task.FromResult(PimWindowOpenResult.DeniedAccess);

        var app = Application.Current ?? throw new InvalidOperationException("Keine MAUI-Anwendung aktiv.");
        if (IsOpen && session is not null)
        {
            if (request is not null) session.Navigate(request);
            app.ActivateWindow(window!);
            return Task.FromResult(PimWindowOpenResult.Activated);
        }

        var opened = services.GetRequiredService<IPimWorkspaceFactory>().Create();
        if (request is not null) opened.Navigate(request);
        else opened.OpenDashboard();
        var newWindow = new Window(new ContentPage { Title = "Beschaffung & Inventar", Content = opened.WorkspaceView }) { Title = "Beschaffung & Inventar" };
        newWindow.Destroying += (_, _) =>
        {
            opened.Dispose();
            if (window == newWindow) { window = null; session = null; }
        };
        window = newWindow;
        session = opened;
        app.OpenWindow(newWindow);
        return Task.FromResult(PimWindowOpenResult.Opened);
    }

    public Task CloseAsync()
    {
        if (window is not null) Application.Current?.CloseWindow(window);
        return Task.CompletedTask;
    }
}
