/*
 * Hosts a three-step form as tabs over one shared DienstFormVM, which is bound to the view and to
 * all three pane pages so each step edits the same data. Tapping a tab, or a pane's next or back
 * event, goes through GoToTabAsync. GoToTabAsync checks the tab number, animates the pane swap,
 * then records the new tab, restyles the tabs and moves the bridge under the active one. Styling
 * and bridge placement need real tab widths, so the first pass waits for a size change.
 */
using FireDB.Models;
using FireDB.Services;
using FireDB.ViewModels;
using FireDB.Views.Pane_Dienste;

namespace FireDB.Views;

public partial class View_Dienste_Main : ContentView
{
	MainPage _mainPage;
	IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto> _storeDienst;
	DienstFormVM _vm;
	bool _initialized;

	/// <summary>
	/// One-based number of the active tab; it starts at 1, matching the tab styled on first layout.
	/// </summary>
	int _selectedTab = 1;
	/// <summary>
	/// Tab headers, in the same order as _panes; StyleTabsAsync casts each entry to Border.
	/// </summary>
	View[] _tabs = Array.Empty<View>();
	View[] _panes = Array.Empty<View>();

	public View_Dienste_Main (MainPage mainPage, IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto> storeDienst)
	{
		InitializeComponent();

		_mainPage = mainPage;
		_storeDienst = storeDienst;
		_vm = new DienstFormVM(_mainPage, _storeDienst);
		BindingContext = _vm;

		_tabs = new View[] { Tab1, Tab2, Tab3 };
		_panes = new View[] { Pane1, Pane2, Pane3 };

        var Page1 = new Pane_Dienste_1();
        var Page2 = new Pane_Dienste_2();
        var Page3 = new Pane_Dienste_3();
        if (_vm != null)
        {
            Page1.BindingContext = _vm;
            Page2.BindingContext = _vm;
            Page3.BindingContext = _vm;
        }

        Pane1Host.Content = Page1;
        Pane2Host.Content = Page2;
        Pane3Host.Content = Page3;

        // Each pane only reports direction; the target is computed from _selectedTab at the time
        // of the event. Pane 1 offers only next and pane 3 only back, and GoToTabAsync ignores
        // numbers outside 1 to 3.
        Page1.NextRequested += async (_, __) => await GoToTabAsync(_selectedTab + 1);
        Page2.NextRequested += async (_, __) => await GoToTabAsync(_selectedTab + 1);
        Page2.LastRequested += async (_, __) => await GoToTabAsync(_selectedTab - 1);
        Page3.LastRequested += async (_, __) => await GoToTabAsync(_selectedTab - 1);

        Tab1Icon.Source = ImageSource.FromFile("regkartenicon_allgemein.png");
        Tab2Icon.Source = ImageSource.FromFile("regkartenicon_dienst.png");
        Tab3Icon.Source = ImageSource.FromFile(".png");

        // Tab1.Width is not positive until layout has run, so styling waits for the first size
        // change that gives it a width. _initialized makes this run once; later size changes do
        // not reposition the bridge.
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

        // Zero-based pane indices are taken from _selectedTab before it is overwritten.
        await SwitchContentAsync(_selectedTab - 1, tabNo - 1);

        _selectedTab = tabNo;

        await StyleTabsAsync(tabNo, animate: true);
        await UpdateBridgeAsync(tabNo, animate: true);
    }

    private async void OnTabTapped(object sender, TappedEventArgs e)
    {
        if (e.Parameter == null)
            return;

        // The tap parameter is parsed from text; non-numeric values are ignored.
        if (!int.TryParse(e.Parameter.ToString(), out var tabNo))
            return;

        await GoToTabAsync(tabNo);
    }

    private async Task StyleTabsAsync(int activeTabNo, bool animate)
    {
        for (int i = 0; i < _tabs.Length; i++)
        {
            var tabNo = i + 1;
            // Inactive tabs stack left over right: ZIndex is 3 for tab 1, 2 for tab 2 and 1 for
            // tab 3, while the active tab always gets 100.
            var tab = (Border)_tabs[i];

            var isActive = tabNo == activeTabNo;

            tab.ZIndex = isActive
                ? 100
                : 4 - tabNo;

            tab.Background = (Brush)Resources[isActive
                ? "TabActiveBrush"
                : "TabInactiveBrush"];

            tab.Stroke = (Brush)Resources[isActive
                ? "TabActiveStrokeBrush"
                : "TabInactiveStrokeBrush"];

            tab.StrokeThickness = isActive ? 1.5 : 1;

            tab.Shadow = new Shadow
            {
                Radius = isActive ? 18 : 6,
                Opacity = isActive ? 0.18f : 0.08f,
                Offset = new Point(0, isActive ? 3 : 1)
            };

            var targetY = isActive ? -8 : 0;

            // Tabs are awaited one after another, so an animated restyle takes about three times
            // 160 ms.
            if (animate)
            {
                await tab.TranslateTo(
                    0,
                    targetY,
                    160,
                    Easing.CubicOut
                );
            }
            else
            {
                tab.TranslationY = targetY;
            }
        }
    }

    private async Task UpdateBridgeAsync(int activeTabNo, bool animate)
    {
        if (activeTabNo < 1 || activeTabNo > 3)
            return;

        // The bridge position assumes every tab has the same width as Tab1.
        var tabWidth = Tab1.Width;

        if (tabWidth <= 0)
            return;

        var sideMargin = 14;

        // Direkt unter der aktiven Kartenreiter-Kachel schließen.
        var targetX = ((activeTabNo - 1) * tabWidth) + sideMargin;

        // Minus 28, weil rechts und links jeweils 14 Margin
        ActiveTabBridge.WidthRequest = Math.Max(
            0,
            tabWidth - (sideMargin * 2)
        );

        if (animate)
        {
            await ActiveTabBridge.TranslateTo(
                targetX,
                0,
                160,
                Easing.CubicOut
            );
        }
        else
        {
            ActiveTabBridge.TranslationX = targetX;
        }
    }

    private async Task SwitchContentAsync(int fromIdx, int toIdx)
    {
        var oldPane = _panes[fromIdx];
        var newPane = _panes[toIdx];

        // The new pane starts 20 units to the right and fully transparent, then slides in while it
        // fades in.
        newPane.TranslationX = 20;
        newPane.Opacity = 0;
        newPane.IsVisible = true;

        // Both animations start at once; the 140 ms hide finishes before the 200 ms show.
        var hide = Task.WhenAll(
            oldPane.TranslateTo(-20, 0, 140, Easing.CubicOut),
            oldPane.FadeTo(0, 140, Easing.CubicOut)
        );

        var show = Task.WhenAll(
            newPane.TranslateTo(0, 0, 200, Easing.CubicOut),
            newPane.FadeTo(1, 200, Easing.CubicOut)
        );

        await hide;

        // The old pane is removed from layout only after its fade ends.
        oldPane.IsVisible = false;

        await show;
    }
}
