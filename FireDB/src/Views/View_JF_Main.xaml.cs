/*
 * Creates the main view and builds its layout from XAML.
 */
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public partial class View_JF_Main : ContentView
{
    public View_JF_Main()
    {
        InitializeComponent();
    }
}
