using FireDB.ViewModels;
using FireDB.Views;
using Microsoft.Maui.Controls;

namespace FireDB.Services.ShiftPlanning;

/// <summary>
/// Opens the shift planner in its own window, at most one at a time; a second request activates
/// the open window. Without read access (all or own) nothing opens and false is returned.
/// </summary>
public sealed class ShiftPlanningWindowService(IShiftPlanningApiClient api, IAccessContextService access, ShiftPlanningPlannerViewModel viewModel) : IShiftPlanningWindowService
{
    private Window? window;

    public Task<bool> OpenOrActivateAsync()
    {
        if (!access.CanAccess("firedb.shiftplanning.read") && !access.CanAccess("firedb.shiftplanning.own.read")) return Task.FromResult(false);
        var app = Application.Current;
        if (app is null) return Task.FromResult(false);
        if (window is not null && app.Windows.Contains(window)) { app.ActivateWindow(window); return Task.FromResult(true); }
        var view = new View_ShiftPlanning(api, access, viewModel);
        var opened = new Window(new ContentPage { Title = "Schichtplan", Content = view }) { Title = "Schichtplan" };
        opened.Destroying += (_, _) => { view.Dispose(); if (window == opened) window = null; };
        window = opened;
        app.OpenWindow(opened);
        return Task.FromResult(true);
    }

    public Task CloseAsync()
    {
        if (window is not null) Application.Current?.CloseWindow(window);
        window = null;
        return Task.CompletedTask;
    }
}
