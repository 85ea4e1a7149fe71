/*
 * Contract with a single parameterless call to open or activate the vehicle tableau.
 */
using FireDB.Models;
using FireDB.ViewModels.Aao;
using FireDB.Views.Platform;
using Microsoft.Maui.Graphics;

namespace FireDB.Services.Platform;

public interface IVehicleTableauWindowService
{
    void OpenOrActivate();
}
