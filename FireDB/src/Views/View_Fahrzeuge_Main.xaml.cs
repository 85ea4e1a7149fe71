/*
 * Runs a three-tab vehicle form in which one shared form view model is bound to three hosted pane
 * views. Tab taps and the panes' next and back events all go through GoToTabAsync. That method
 * animates the old pane out and the new pane in, restyles the tabs and slides a bridge strip under
 * the active tab. _selectedTab is the only record of the shown tab, and the first styling waits
 * until the tabs have a measured width.
 */
namespace FireDB.Views;

using FireDB.Helpers;
using FireDB.Models;
using FireDB.Services;
using FireDB.ViewModels;
using FireDB.Views.Pane_Fahrzeuge;

public partial class View_Fahrzeuge_Main : ContentView
{
    private readonly MainPage _mainPage;
    private readonly IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> _storeFahrzeug;
    private readonly FahrzeugFormVM _vm;
    /// <summary>
    /// Tab numbers are 1-based while _tabs and _panes are 0-based, so every array access uses the
    /// tab number minus 1.
    /// </summary>
    private int _selectedTab = 1;
    private bool _initialized;
    private View[] _tabs = [];
    private View[] _panes = [];
    /// <summary>
    /// Resolves the image store from ServiceHelper and then passes it on to the full constructor.
    /// </summary>
    public View_Fahrzeuge_Main(
        MainPage mainPage,
        IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> storeFahrzeug
    )
        : this(
            mainPage,
            storeFahrzeug,
            ServiceHelper.GetRequiredService<IFahrzeugImageStore>()
        )
    {
    }

    public View_Fahrzeuge_Main(
        MainPage mainPage,
        IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> storeFahrzeug,
        IFahrzeugImageStore imageStore
    )
    {
        InitializeComponent();
        _mainPage = mainPage;
        _storeFahrzeug = storeFahrzeug;
        _vm = new FahrzeugFormVM(_mainPage, _storeFahrzeug, imageStore);
        BindingContext = _vm;
        
        // The array order must match tab numbers 1 to 3, because StyleTabsAsync and
        // SwitchContentAsync index these arrays by position.
        _tabs = new View[] { Tab1, Tab2, Tab3 };
        _panes = new View[] { Pane1, Pane2, Pane3 };
        var pane1 = new Pane_Fahrzeuge_1();
        var pane2 = new Pane_Fahrzeuge_2();
        var pane3 = new Pane_Fahrzeuge_3();

        if (_vm is not null)
        {
            pane1.BindingContext = _vm;
            pane2.BindingContext = _vm;
            pane3.BindingContext = _vm;
        }

        Pane1Host.Content = pane1;
        Pane2Host.Content = pane2;
        Pane3Host.Content = pane3;
        
        // Each handler reads _selectedTab when it fires, so "next" from tab 2 leads to tab 3. A
        // step past tab 1 or tab 3 is ignored by the range check in GoToTabAsync.
        pane1.NextRequested += async (_, __) => await GoToTabAsync(_selectedTab + 1);
        pane2.NextRequested += async (_, __) => await GoToTabAsync(_selectedTab + 1);
        pane2.LastRequested += async (_, __) => await GoToTabAsync(_selectedTab - 1);
        pane3.LastRequested += async (_, __) => await GoToTabAsync(_selectedTab - 1);
        Tab1Icon.Source = "regkartenicon_fahrzeug.png";
        Tab2Icon.Source = "regkartenicon_fahrtenbuch.png";
        Tab3Icon.Source = "regkartenicon_meta.png";

        // Tab1.Width is zero or less before layout, and _initialized keeps this initial,
        // unanimated styling to a single run.
        SizeChanged += async (_, __) =>
        {
            if (_initialized || Tab1.Width <= 0)
                return;

            _initialized = true;
            await StyleTabsAsync(1, animate: false);
            await UpdateBridgeAsync(1, animate: false);
        };
    }

    public async Task GoToTabAsync(int tabNo)
    {
        if (tabNo < 1 || tabNo > 3)
            return;
        if (tabNo == _selectedTab)
            return;

        // Switching must happen before _selectedTab is updated, since the old value picks the pane
        // to hide.
        await SwitchContentAsync(_selectedTab - 1, tabNo - 1);

        _selectedTab = tabNo;
        await StyleTabsAsync(tabNo, animate: true);
        await UpdateBridgeAsync(tabNo, animate: true);
    }

    private async void OnTabTapped(object? sender, TappedEventArgs e)
    {
        if (e.Parameter is null)
            return;

        // A parameter such as "2" selects tab 2, and a non-numeric one is ignored.
        if (!int.TryParse(e.Parameter.ToString(), out var tabNo))
            return;

        await GoToTabAsync(tabNo);
    }

    private async Task StyleTabsAsync(int activeTabNo, bool animate)
    {
        for (var i = 0; i < _tabs.Length; i++)
        {
            var tabNo = i + 1;
            // The cast requires every entry in _tabs to be a Border.
            var tab = (Border)_tabs[i];
            var isActive = tabNo == activeTabNo;

            // Inactive tabs get 3, 2 and 1 for tabs 1 to 3, so earlier tabs overlap later ones,
            // and 100 puts the active tab above all of them.
            tab.ZIndex = isActive ? 100 : 4 - tabNo;
            tab.Background = (Brush)Resources[isActive ? "TabActiveBrush" : "TabInactiveBrush"];
            tab.Stroke = (Brush)Resources[isActive ? "TabActiveStrokeBrush" : "TabInactiveStrokeBrush"];
            tab.StrokeThickness = isActive ? 1.5 : 1;
            tab.Shadow = new Shadow
            {
                Radius = isActive ? 18 : 6,
                Opacity = isActive ? 0.18f : 0.08f,
                Offset = new Point(0, isActive ? 3 : 1)
            };

            var targetTranslation = isActive ? -8 : 0;

            // The animations are awaited one after another, so the three 160 ms lifts run in
            // sequence.
            if (animate)
                await tab.TranslateTo(0, targetTranslation, 160, Easing.CubicOut);
            else
                tab.TranslationY = targetTranslation;
        }
    }
    
    private async Task UpdateBridgeAsync(int activeTabNo, bool animate)
    {
        if (activeTabNo < 1 || activeTabNo > 3)
            return;

        var tabWidth = Tab1.Width;
        if (tabWidth <= 0)
            return;

        // With a tab width of 120, the bridge is 92 wide and sits at x = 2 * 120 + 14 = 254 for
        // tab 3. Only Tab1 is measured, so this assumes all tabs have equal widths.
        var bridgeWidth = Math.Max(0, tabWidth - 28);
        var targetX = ((activeTabNo - 1) * tabWidth) + 14;

        ActiveTabBridge.WidthRequest = bridgeWidth;

        if (animate)
            await ActiveTabBridge.TranslateTo(targetX, 0, 160, Easing.CubicOut);
        else
            ActiveTabBridge.TranslationX = targetX;
    }
    
    private async Task SwitchContentAsync(int fromIdx, int toIdx)
    {
        var oldPane = _panes[fromIdx];
        var newPane = _panes[toIdx];

        // Both animations start at once, and the new pane slides in from 20 to the right. The old
        // pane is hidden after its 140 ms, while the new pane runs on to 200 ms.
        newPane.TranslationX = 20;
        newPane.Opacity = 0;
        newPane.IsVisible = true;

        var hide = Task.WhenAll(
            oldPane.TranslateTo(-20, 0, 140, Easing.CubicOut),
            oldPane.FadeTo(0, 140, Easing.CubicOut)
        );

        var show = Task.WhenAll(
            newPane.TranslateTo(0, 0, 200, Easing.CubicOut),
            newPane.FadeTo(1, 200, Easing.CubicOut)
        );

        await hide;
        oldPane.IsVisible = false;
        await show;
    }
    
}
