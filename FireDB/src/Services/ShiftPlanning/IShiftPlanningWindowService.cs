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
