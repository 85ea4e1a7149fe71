using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace FireDB.Services.ShiftPlanning;

/// <summary>
/// Verwaltet ausschliesslich die einzige aktive Dienstplanung-Instanz.
/// </summary>
public interface IShiftPlanningWindowService
{
    /// <summary>
    /// This is asynchronous and returns bool, unlike the synchronous vehicle tableau window
    /// service.
    /// </summary>
    Task<bool> OpenOrActivateAsync();

    Task CloseAsync();
}

/// <summary>
/// Opens the shift planning (View_ShiftPlanning) in its own window, or brings it forward; false
/// when the member may read neither the whole plan nor their own. The view is disposed with the
/// window.
/// </summary>
public sealed class ShiftPlanningWindowService(IShiftPlanningApiClient api, IAccessContextService access, FireDB.ViewModels.ShiftPlanningPlannerViewModel viewModel) : IShiftPlanningWindowService
{
    private readonly FireDB.Services.Platform.SecondaryWindow _window = new();

    public Task<bool> OpenOrActivateAsync()
    {
        if (!access.CanAccess(FireDB.Shared.Constants.AccessTargets.ShiftPlanningRead) && !access.CanAccess(FireDB.Shared.Constants.AccessTargets.ShiftPlanningOwnRead))
            return Task.FromResult(false);
        FireDB.Views.View_ShiftPlanning? view = null;
        _window.OpenOrActivate(
            () => new Microsoft.Maui.Controls.ContentPage { Title = "Dienstplanung", Content = view = new FireDB.Views.View_ShiftPlanning(api, access, viewModel) },
            "Dienstplanung",
            () => view?.Dispose());
        return Task.FromResult(true);
    }

    public Task CloseAsync()
    {
        _window.Close();
        return Task.CompletedTask;
    }
}
