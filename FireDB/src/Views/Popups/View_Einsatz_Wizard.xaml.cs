/*
 * A popup that yields an optional string, holding one wizard input object and its navigation, and
 * forwarding that input's result.
 */
using CommunityToolkit.Maui.Views;
using FireDB.ViewModels.Wizard;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using SkiaSharp;
using System.ComponentModel;

namespace FireDB.Views.Popups;

public partial class View_Einsatz_Wizard : Popup<string?>, INotifyPropertyChanged
{
    public new event PropertyChangedEventHandler? PropertyChanged;

    public Wizard_Eingabe Eingabe { get; } = new();

    /// <summary>
    /// This is read through Eingabe on each access, so it follows that input's current result.
    /// </summary>
    public Wizard_Result Result => Eingabe.Result;

    public INavigation Nav { get; }

    private bool geocodeInProgress;

    public View_Einsatz_Wizard()
    {
        InitializeComponent();

        Nav = Navigation;
    }
}
