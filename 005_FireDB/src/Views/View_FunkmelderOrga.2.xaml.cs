using Microsoft.Maui.Controls;
using FireDB.Shared;

namespace FireDB.Views
{
    public partial class View_FunkmelderOrga : ContentView, IOverlayAware
    {
    }
}
