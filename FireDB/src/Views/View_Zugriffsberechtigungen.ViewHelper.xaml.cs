using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Graphics;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Alerts;
using Microsoft.Maui.Media;
using FireDB.Client;
using FireDB.Shared;
using System.ComponentModel.Design;
using static FireDB.App;
using System.Security.Claims;
using CommunityToolkit.Maui.Core;


namespace FireDB.Views;

public partial class View_Zugriffsberechtigungen : ContentView
{
    private sealed partial class ViewHelper { public ViewHelper() : base() { } }
}
