/*
 * Hosts a three-step report form as a tabbed view. The constructor builds one view model from
 * resolved data stores and shares it as the binding context of three pane controls placed into
 * their hosts. Tab taps and the panes' next/back events all go through GoToTabAsync. It stores the
 * new 1-based tab in _selectedTab first, then cross-fades the panes, restyles the tab headers and
 * slides the bridge element under the active tab. The initial styling waits for the first size
 * change after Tab1 is laid out, since the bridge geometry depends on its width.
 */
using FireDB.Controls;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Services;
using FireDB.ViewModels;
using FireDB.Views.Pane_Einsatzbericht;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace FireDB.Views;

public partial class View_Einsatzbericht_Main : ContentView
{
    private readonly MainPage _mainPage;
    private readonly IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> _storeEinsatz;
    private readonly EinsatzberichtFormVM _vm;
    /// <summary>
    /// Set on the first SizeChanged where Tab1 has a width, so the non-animated initial layout runs
    /// only once.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// 1-based tab number; the matching pane and array index is this value minus one.
    /// </summary>
    private int _selectedTab = 1;
    private View[] _tabs = Array.Empty<View>();
    private View[] _panes = Array.Empty<View>();

    public View_Einsatzbericht_Main(MainPage mainPage, IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> storeEinsatz)
    {
        InitializeComponent();
        _mainPage = mainPage;
        _storeEinsatz = storeEinsatz; 
        var storeMain = ServiceHelper.GetRequiredService<IDataStoreStringId<EinsatzberichtReadDto, EinsatzberichtCreateDto, EinsatzberichtUpdateDto>>();
        var storeText = ServiceHelper.GetRequiredService<IDataStoreStringId<EinsatzberichtTextReadDto, EinsatzberichtTextCreateDto, EinsatzberichtTextUpdateDto>>();
        var storeVehicle = ServiceHelper.GetRequiredService<IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto>>();
        _vm = new EinsatzberichtFormVM(_mainPage, storeMain, storeText, storeVehicle); 
        BindingContext = _vm;        
        // Index order matters: _tabs[i] and _panes[i] both belong to tab i + 1.
        _tabs = new[] { Tab1, Tab2, Tab3 };
        _panes = new[] { Pane1, Pane2, Pane3 };
        // panes erstellen
        var p1 = new Pane_Einsatzbericht_1();
        var p2 = new Pane_Einsatzbericht_2();
        var p3 = new Pane_Einsatzbericht_3();
        if (_vm != null)
        {
            p1.BindingContext = _vm;
            p2.BindingContext = _vm;
            p3.BindingContext = _vm;
        }
        // in Hosts setzen
        Pane1Host.Content = p1;
        Pane2Host.Content = p2;
        Pane3Host.Content = p3;
        // Navigation zwischen Tabs
        p1.NextRequested += async (_, __) => await GoToTabAsync(_selectedTab + 1);
        p2.NextRequested += async (_, __) => await GoToTabAsync(_selectedTab + 1);
        p2.LastRequested += async (_, __) => await GoToTabAsync(_selectedTab - 1);
        p3.LastRequested += async (_, __) => await GoToTabAsync(_selectedTab - 1);
        Tab1Icon.Source = "regkartenicon_allgemein.png";
        Tab2Icon.Source = "regkartenicon_bericht.png";
        Tab3Icon.Source = "regkartenicon_meta.png";

        // initialen Zustand setzen
        SizeChanged += async (_, __) =>
        {
            if (_initialized) return;
            // SizeChanged can fire before layout has given Tab1 a width, and without one the
            // bridge position cannot be computed, so this waits for a later event.
            if (Tab1.Width <= 0) return;

            _initialized = true;

            await StyleTabsAsync(1, animate: false);
            await UpdateBridgeAsync(1, animate: false);
        };
    }

    public async Task GoToTabAsync(int tabNo)
    {
        if (tabNo < 1 || tabNo > 3) return;
        if (tabNo == _selectedTab) return;
        // Inhalt wechseln
        int fromTab = _selectedTab;
        // State für Tabs und Bridge
        _selectedTab = tabNo;
        await SwitchContentAsync(fromTab - 1, tabNo - 1);
        // If a newer switch started during the pane animation, that call now owns the tab styling;
        // stopping here keeps this call from styling a stale tab.
        if (_selectedTab != tabNo) return;
        await StyleTabsAsync(tabNo, animate: true);
        await UpdateBridgeAsync(tabNo, animate: true);
    }

    private async void OnTabTapped(object? sender, TappedEventArgs e)
    {
        if (e.Parameter is null) return;
        // The tap gesture's parameter is expected to be a number string such as "2"; anything else
        // is ignored.
        if (!int.TryParse(e.Parameter.ToString(), out int tabNo)) return;
        await GoToTabAsync(tabNo);
    }

    private async Task StyleTabsAsync(int activeTabNo, bool animate)
    {
        for (int i = 0; i < _tabs.Length; i++)
        {
            int tabNo = i + 1;
            var tab = (Border)_tabs[i];
            bool isActive = tabNo == activeTabNo;

            // Inactive tabs stack left over right (tab 1 gets 3, tab 2 gets 2, tab 3 gets 1),
            // while the active tab sits above all of them.
            tab.ZIndex = isActive ? 100 : (4 - tabNo);
            tab.Background = isActive ? (Brush)Resources["TabActiveBrush"] : (Brush)Resources["TabInactiveBrush"];
            tab.Stroke = isActive ? (Brush)Resources["TabActiveStrokeBrush"] : (Brush)Resources["TabInactiveStrokeBrush"];
            tab.StrokeThickness = isActive ? 1.5 : 1.0;

            tab.Shadow = new Shadow
            {
                Radius = isActive ? 18f : 6f,
                Opacity = isActive ? 0.18f : 0.08f,
                Offset = new Point(0, isActive ? 3 : 1)
            };

            double targetY = isActive ? -8 : 0;

            // Each tab's animation is awaited before the next tab's starts, so the three slides
            // run one after another.
            if (animate)
            {
                await tab.TranslateTo(0, targetY, 160, Easing.CubicOut);
            }
            else
            {
                tab.TranslationY = targetY;
            }
        }
    }

    private async Task UpdateBridgeAsync(int activeTabNo, bool animate)
    {
        if (activeTabNo < 1 || activeTabNo > 3) return;

        double tabWidth = Tab1.Width;
        if (tabWidth <= 0) return;

        const double clearanceLeft = 14;
        const double clearanceRight = 14;

        // Assumes all tabs share Tab1's width and sit side by side from x = 0. For example, a
        // width of 120 gives a bridge 92 wide, and for tab 2 it moves to 120 + 14 = 134.
        double bridgeWidth = Math.Max(0, tabWidth - (clearanceLeft + clearanceRight));
        double bridgeX = (activeTabNo - 1) * tabWidth + clearanceLeft;

        ActiveTabBridge.WidthRequest = bridgeWidth;

        if (animate)
        {
            await ActiveTabBridge.TranslateTo(bridgeX, 0, 160, Easing.CubicOut);
        }
        else
        {
            ActiveTabBridge.TranslationX = bridgeX;
        }
    }

    private async Task SwitchContentAsync(int fromIdx, int toIdx)
    {
        var oldPane = _panes[fromIdx];
        var newPane = _panes[toIdx];

        // The incoming pane starts 20 units to the right and fully transparent, then slides to 0
        // while fading in.
        newPane.TranslationX = 20;
        newPane.Opacity = 0;
        newPane.IsVisible = true;

        // Both animation groups start here, so the fade-out and fade-in overlap instead of running
        // in sequence.
        var hide = Task.WhenAll(
            oldPane.TranslateTo(-20, 0, 140, Easing.CubicOut),
            oldPane.FadeTo(0, 140, Easing.CubicOut)
        );

        var show = Task.WhenAll(
            newPane.TranslateTo(0, 0, 200, Easing.CubicOut),
            newPane.FadeTo(1, 200, Easing.CubicOut)
        );

        await hide;
        // The old pane stays visible until its 140 ms fade ends, then is hidden so it takes no
        // input, unless a switch started meanwhile shows it again; the 200 ms show animation
        // keeps running meanwhile.
        if (_panes[_selectedTab - 1] != oldPane)
            oldPane.IsVisible = false;
        await show;
    }
}
