/*
 * Creates the view by loading its XAML-declared layout, with no other setup.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Markup;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Handlers;
using static Microsoft.Maui.Controls.Grid;

namespace FireDB.Views;

public partial class View_AusruestungZuweisung : ContentView
{
    public View_AusruestungZuweisung()
    {
        // Builds the XAML controls; named elements stay null until this runs.
        InitializeComponent();
    }
}
