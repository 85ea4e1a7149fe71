/*
 * Adds a private sealed nested class to the view's partial class; it holds no fields or behavior.
 */
using FireDB.Services;
using FireDB.Views.Controls;
using FireDB.Views.Popups;
using System.Collections.Concurrent;
using System.Text.Json;

namespace FireDB.Views
{
    public partial class View_PAGeraet_bauen : ContentView, IOverlayAware
    {
        private sealed class HelperState
        {
            /// <summary>
            /// The constructor takes no arguments and has an empty body, so creating an instance
            /// sets nothing.
            /// </summary>
            public HelperState()
            {
            }
        }
    }
}
