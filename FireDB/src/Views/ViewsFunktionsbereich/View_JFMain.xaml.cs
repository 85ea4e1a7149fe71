/*
 * A navigation hub view: its click handlers ask the shared MainPage to push a new View_JFDienst,
 * passing that same MainPage on so the pushed view can navigate further.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Text.Json;

namespace FireDB.Views.ViewsFunktionsbereich;

public partial class View_JFMain : ContentView
{
    /// <summary>
    /// The page that owns the navigation stack; every view pushed from here receives this same
    /// instance.
    /// </summary>
    private readonly MainPage _mainPage;

    public View_JFMain(MainPage mainPage)
    {
        InitializeComponent();
        _mainPage = mainPage;
    }

    private void Btn_JFMitglieder_Clicked(object? sender, EventArgs e)
    {
        // A fresh view is built on each click, so no state carries over between pushes.
        _mainPage.PushView(new View_JFDienst(_mainPage));
    }
    private void Btn_JFDienstbeteiligung_Clicked(object? sender, EventArgs e)
    {
        _mainPage.PushView(new View_JFDienst(_mainPage));
    }
}
