using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using FireDB.Models;
using FireDB.Services;
using FireDB.ViewModels;
using SkiaSharp;
using Svg.Skia;

namespace FireDB.Views;

public partial class View_SchutzkleidungOrga : ContentView
{
#if SECOND_COPY
/// <summary>
/// Parameterless constructor; the view's layout and bindings come entirely from the XAML.
/// </summary>
public View_SchutzkleidungOrga()
{
    // Must run before any named XAML element is accessed in this view.
    InitializeComponent();
}
#endif
}
