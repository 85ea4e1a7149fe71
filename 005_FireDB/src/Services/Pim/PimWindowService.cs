using FireDB.PIM.Hosting;
using FireDB.Services.Platform;
using FireDB.Shared.Constants;
using Microsoft.Maui.Controls;

namespace FireDB.Services.Pim;

/// <summary>
/// The inventory and procurement workspace (PIM) in its own window: one workspace session while
/// the window is open, navigated to the requested screen (the dashboard when none is given).
/// Needs a login, and the inventory right (procurement screens: the procurement read right).
/// </summary>
public sealed class PimWindowService(IPimWorkspaceFactory workspaces, IAccessContextService access) : IPimWindowService
{
    private readonly SecondaryWindow _window = new();
    private IPimWorkspaceSession? _session;

    public bool IsOpen => _window.IsOpen;

    public Task<PimWindowOpenResult> OpenOrActivateAsync(PimNavigationRequest? request = null)
    {
        if (!SessionState.IsAuthenticated)
            return Task.FromResult(PimWindowOpenResult.DeniedUnauthenticated);
        var procurement = request?.Target.ToString().StartsWith("Procurement", StringComparison.Ordinal) == true;
        if (!access.CanAccess(procurement ? "firedb.procurement.read" : AccessTargets.Inventory))
            return Task.FromResult(PimWindowOpenResult.DeniedAccess);

        var opened = _window.OpenOrActivate(
            () =>
            {
                _session = workspaces.Create();
                return new ContentPage { Title = "PIM", Content = _session.WorkspaceView };
            },
            "PIM",
            () =>
            {
                _session?.Dispose();
                _session = null;
            });
        if (request is not null)
            _session!.Navigate(request);
        else if (opened)
            _session!.OpenDashboard();
        return Task.FromResult(opened ? PimWindowOpenResult.Opened : PimWindowOpenResult.Activated);
    }

    public Task CloseAsync()
    {
        _window.Close();
        return Task.CompletedTask;
    }
}
