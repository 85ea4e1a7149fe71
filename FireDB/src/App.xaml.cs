using System;
using System.Linq;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using FELIS.Module;
using FELIS.Module.Services;
using FireDB.Config;
using FireDB.Models;
using FireDB.PIM.Hosting;
using FireDB.Services;
using FireDB.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;

namespace FireDB;

public partial class App : Microsoft.Maui.Controls.Application
{
    private readonly IServiceProvider _services;
    private readonly IPimWindowService _pimWindowService;
    private readonly ClientUpdateCoordinator _updates;
    private Microsoft.Maui.Controls.Page _rootPage;

    public App(
        IServiceProvider services,
        IPimWindowService pimWindowService,
        ClientConfigurationStore configuration,
        ClientUpdateCoordinator updates)
    {
        InitializeComponent();

        _services = services;
        _pimWindowService = pimWindowService;
        _updates = updates;

        Microsoft.Maui.Controls.Page firstPage;
        // An unconfigured client starts on the first-run page and swaps to the main page once
        // setup reports completion.
        if (configuration.IsConfigured)
        {
            firstPage = _services.GetRequiredService<MainPage>();
        }
        else
        {
            var firstRunPage = _services.GetRequiredService<FirstRunPage>();
            firstRunPage.Completed += (_, _) => ShowMainPage();
            firstPage = firstRunPage;
        }

        var navigationPage = new Microsoft.Maui.Controls.NavigationPage(firstPage);
        // Both root pages hide the navigation bar so the pages draw their own header.
        Microsoft.Maui.Controls.NavigationPage.SetHasNavigationBar(navigationPage, false);

        // Kept in a field because CreateWindow runs after the constructor and needs the page to
        // attach.
        _rootPage = navigationPage;
    }


    protected override Microsoft.Maui.Controls.Window CreateWindow(IActivationState? activationState)
    {
        var window = new Microsoft.Maui.Controls.Window
        {
            Page = _rootPage
        };

        // Not awaited: the update check runs in the background and the window opens without
        // waiting for it.
        _updates.CheckAndStageAsync();


        window.Destroying += (_, _) =>
        {
            // Fire-and-forget close of the companion window when the main window is torn down.
            _pimWindowService.CloseAsync();
        };

        // Runs on every handler change, so the fixed size is reapplied whenever a new native
        // window is attached.
        window.HandlerChanged += (_, __) =>
        {
#if WINDOWS
            Platforms.Windows.WindowTweaks.ApplyFullScreenNoResize(window);
#endif
        };

        return window;
    }

    private void ShowMainPage()
    {
        var mainPage = new Microsoft.Maui.Controls.NavigationPage(_services.GetRequiredService<MainPage>());
        Microsoft.Maui.Controls.NavigationPage.SetHasNavigationBar(mainPage, false);

        // Also stored so a window created later gets the main page rather than the finished
        // first-run page.
        _rootPage = mainPage;

        // When no window exists yet, only the field changes and CreateWindow picks it up.
        if (Windows.FirstOrDefault() is Microsoft.Maui.Controls.Window window)
            window.Page = mainPage;
    }
}

public sealed class AuthChangedMessage : ValueChangedMessage<bool>
{
    public AuthChangedMessage() : base(true) { }
}


public sealed class WaschmaschineChangedMessage : ValueChangedMessage<bool>
{
    public WaschmaschineChangedMessage() : base(true) { }
}

public sealed class WaschmaschineHasItemsMessage : ValueChangedMessage<bool>
{
    public WaschmaschineHasItemsMessage(bool value) : base(value) { }
}

public sealed class FunkmelderChangedMessage : ValueChangedMessage<bool>
{
    public FunkmelderChangedMessage() : base(true) { }
}

public sealed class AusruestungActionMessage : ValueChangedMessage<FireDB.Views.Popups.AusruestungActionResult>
{
    public AusruestungActionMessage(FireDB.Views.Popups.AusruestungActionResult value) : base(value) { }
}
