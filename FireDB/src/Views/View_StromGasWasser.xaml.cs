/*
 * Partial code-behind of a content view whose constructor only builds the XAML-defined interface
 * and stores the MainPage it is given in a read-only field. Nothing else is defined here, so no
 * other state or behaviour follows.
 */
using SkiaSharp.Views.Maui.Controls;
using DocumentFormat.OpenXml.InkML;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using DocumentFormat.OpenXml.Vml;
using Microsoft.Maui.ApplicationModel;
using FireDB.Shared;
using System.Text.Json.Serialization;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.IO.Compression;

namespace FireDB.Views;

public partial class View_StromGasWasser : ContentView
{
    public View_StromGasWasser(MainPage mainPage)
    {
        InitializeComponent();
        _mainPage = mainPage;
    }
    private readonly MainPage _mainPage;
}
