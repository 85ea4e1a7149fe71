/*
 * Code-behind for a content view that loads its XAML and records its MainPage in a public readonly
 * field.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Text.Json;

namespace FireDB.Views.ViewsFunktionsbereich;

public partial class View_Kassenwart : ContentView
{
    public  readonly MainPage _mainPage;
    public View_Kassenwart(MainPage mainPage)
    {
        // Builds the XAML-declared controls before the page reference is stored.
        InitializeComponent();
        _mainPage = mainPage;
    }
}
