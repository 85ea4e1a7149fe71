using Microsoft.Maui.Controls;

namespace FireDB.Views;

public partial class View_AAO : ContentView
{
    private sealed partial class LocalState
    {
    }
}
