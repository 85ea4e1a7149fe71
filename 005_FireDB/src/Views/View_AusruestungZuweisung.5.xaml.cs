using FireDB.Client;
using FireDB.Shared.Models;
using Microsoft.Maui.Controls;

namespace FireDB.Views
{
    public partial class View_AusruestungZuweisung : ContentView
    {
        public View_AusruestungZuweisung()
        {
            // Must run first: it builds the controls declared in the layout file, which are null
            // until then.
            InitializeComponent();
        }

        private sealed partial class ZuweisungState
        {
            public ZuweisungState()
            {
            }
        }
    }
}
