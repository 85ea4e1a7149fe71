/*
 * Host callbacks the module awaits to show a toast message or open a Mitglied by its id.
 */
using FELIS.Module.Models;

namespace FELIS.Module;

public interface IFelisHostBridge
{
    Task ShowToastAsync(string message);
    Task OpenMitgliedAsync(string mitgliedId);
}
