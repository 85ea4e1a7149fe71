/*
 * Declares a sealed state class nested privately inside the view, so only the view's own code can
 * create it.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Maui.Controls.Shapes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;


namespace FireDB.Views;



public partial class View_DienstkleidungOrga : ContentView
{
    private sealed partial class OrgaState
    {
        /// <summary>
        /// Creating the state sets no fields and runs no setup.
        /// </summary>
        public OrgaState()
        {
        }
    }
}
