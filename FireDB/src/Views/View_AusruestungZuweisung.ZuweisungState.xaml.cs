/*
 * Nests a private sealed class inside the view, created through an empty parameterless
 * constructor.
 */
using FireDB.Client;
using Microsoft.Maui.Controls;

namespace FireDB.Views
{
    public partial class View_AusruestungZuweisung : ContentView
    {
        private sealed partial class ZuweisungState
        {
            /// <summary>
            /// Constructing an instance runs no extra setup here.
            /// </summary>
            public ZuweisungState()
            {
            }
        }
    }
}
