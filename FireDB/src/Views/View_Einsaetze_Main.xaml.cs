/*
 * Runs a three-step form for one Einsatz record as tabs over stacked panes, with all three panes
 * bound to one shared EinsatzFormVM. Tab taps and the panes' next and back events all go through
 * GoToTabAsync. It updates the one-based _selectedTab, cross-fades the panes, restyles the tabs
 * and then slides the bridge strip under the active tab. The first layout pass with a real tab
 * width applies tab 1's styling without animation.
 */
using Microsoft.Maui.Controls.Shapes;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using FireDB.Models;
using FireDB.Services;
using FireDB.ViewModels;
using FireDB.Views.Pane_Einsaetze;
using Border = Microsoft.Maui.Controls.Border;
using View = Microsoft.Maui.Controls.View;

namespace FireDB.Views
{
    public partial class View_Einsaetze_Main : ContentView
    {
        private readonly MainPage _mainPage;
        private readonly IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> _storeEinsatz;
        private readonly EinsatzFormVM _vm;

        private bool _initialized;
        /// <summary>
        /// One-based number of the shown tab, matching the tab-1 styling applied on first layout.
        /// </summary>
        private int _selectedTab = 1;

        /// <summary>
        /// Indexed zero-based, so tab number n maps to index n - 1.
        /// </summary>
        private View[] _tabs = [];
        private View[] _panes = [];

        public View_Einsaetze_Main(
            MainPage mainPage,
            IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> storeEinsatz)
        {
            InitializeComponent();
            _mainPage = mainPage;
            _storeEinsatz = storeEinsatz;
            _vm = new EinsatzFormVM(_mainPage, _storeEinsatz);
            BindingContext = _vm;

            _tabs = [Tab1, Tab2, Tab3];
            _panes = [Pane1, Pane2, Pane3];

            Pane_Einsaetze_1 p1 = new();
            Pane_Einsaetze_2 p2 = new();
            Pane_Einsaetze_3 p3 = new();

            if (_vm != null)
            {
                p1.BindingContext = _vm;
                p2.BindingContext = _vm;
                p3.BindingContext = _vm;
            }

            Pane1Host.Content = p1;
            Pane2Host.Content = p2;
            Pane3Host.Content = p3;

            // Pane 1 only moves forward, pane 3 only back and pane 2 both ways; GoToTabAsync drops
            // any result outside 1 to 3.
            p1.NextRequested += async (_, _) => await GoToTabAsync(_selectedTab + 1);
            p2.NextRequested += async (_, _) => await GoToTabAsync(_selectedTab + 1);
            p2.LastRequested += async (_, _) => await GoToTabAsync(_selectedTab - 1);
            p3.LastRequested += async (_, _) => await GoToTabAsync(_selectedTab - 1);

            Tab1Icon.Source = "regkartenicon_blaulicht.png";
            Tab2Icon.Source = "regkartenicon_bericht.png";
            Tab3Icon.Source = "regkartenicon_meta.png";

            // Tab widths are unknown until layout, so the initial styling waits for the first size
            // change with a positive Tab1 width and runs once; later resizes do not move the
            // bridge.
            SizeChanged += async (_, _) =>
            {
                if (_initialized || Tab1.Width <= 0) return;

                _initialized = true;
                await StyleTabsAsync(1, animate: false);
                await UpdateBridgeAsync(1, animate: false);
            };
        }

        public async Task GoToTabAsync(int tabNo)
        {
            // Out-of-range or current tab numbers return before any state changes, so tapping the
            // active tab again causes no animation.
            if (tabNo < 1 || tabNo > 3) return;
            if (tabNo == _selectedTab) return;

            // _selectedTab changes before the panes are switched, so a switch started while this
            // one is still animating receives the pane shown here as its outgoing index.
            int fromTab = _selectedTab;
            _selectedTab = tabNo;
            await SwitchContentAsync(fromTab - 1, tabNo - 1);

            // Tabs restyle only after the incoming pane finishes fading in, and the bridge moves
            // only after all tabs have settled.
            await StyleTabsAsync(tabNo, animate: true);
            await UpdateBridgeAsync(tabNo, animate: true);
        }

        private async void OnTabTapped(object? sender, TappedEventArgs e)
        {
            if (e.Parameter is null)
            {
                return;
            }

            // The parameter is parsed from its string form, so a string "2" and a boxed int 2 both
            // work; anything unparsable is ignored.
            if (!int.TryParse(e.Parameter.ToString(), out int tabNo))
            {
                return;
            }

            await GoToTabAsync(tabNo);
        }

        private async Task StyleTabsAsync(int activeTabNo, bool animate)
        {
            for (int i = 0; i < _tabs.Length; i++)
            {
                int tabNo = i + 1;
                Border tab = (Border)_tabs[i];
                bool active = tabNo == activeTabNo;

                // Inactive tabs stack downward from left to right (tab 1 gets 3, tab 3 gets 1),
                // and the active tab at 100 is above them all.
                tab.ZIndex = active ? 100 : 4 - tabNo;
                tab.Background = (Brush)Resources[active ? "TabActiveBrush" : "TabInactiveBrush"];
                tab.Stroke = (Brush)Resources[active ? "TabActiveStrokeBrush" : "TabInactiveStrokeBrush"];
                tab.StrokeThickness = active ? 1.5 : 1;

                tab.Shadow = new Shadow
                {
                    Radius = active ? 18f : 6f,
                    Opacity = active ? 0.18f : 0.08f,
                    Offset = new Point(0, active ? 3 : 1)
                };

                double targetTranslationY = active ? -8 : 0;

                // Each tab's 160 ms move is awaited before the next tab is styled, so the tabs
                // settle one after another.
                if (animate)
                {
                    await tab.TranslateTo(0, targetTranslationY, 160, Easing.CubicOut);
                }
                else
                {
                    tab.TranslationY = targetTranslationY;
                }
            }
        }

        private async Task UpdateBridgeAsync(int activeTabNo, bool animate)
        {
            if (activeTabNo < 1 || activeTabNo > 3) return;

            double tabWidth = Tab1.Width;
            if (tabWidth <= 0) return;

            // The bridge is inset 14 on each side: for a tab width of 120 it is 92 wide, and for
            // tab 2 it sits at 120 + 14 = 134; every tab is assumed as wide as Tab1.
            double bridgeWidth = Math.Max(0, tabWidth - 28);
            double targetX = ((activeTabNo - 1) * tabWidth) + 14;

            ActiveTabBridge.WidthRequest = bridgeWidth;

            if (animate)
            {
                await ActiveTabBridge.TranslateTo(targetX, 0, 160, Easing.CubicOut);
            }
            else
            {
                ActiveTabBridge.TranslationX = targetX;
            }
        }

        private async Task SwitchContentAsync(int fromIdx, int toIdx)
        {
            const double slidePx = 20;

            View oldPane = _panes[fromIdx];
            View newPane = _panes[toIdx];

            newPane.TranslationX = slidePx;
            newPane.Opacity = 0;
            newPane.IsVisible = true;

            // All four animations start at once; hiding takes 140 ms and showing 200 ms, so the
            // old pane is hidden while the new one is still fading in.
            Task[] hide = [
                oldPane.TranslateTo(-slidePx, 0, 140, Easing.CubicOut),
                oldPane.FadeTo(0, 140, Easing.CubicOut)
            ];
            Task[] show = [
                newPane.TranslateTo(0, 0, 200, Easing.CubicOut),
                newPane.FadeTo(1, 200, Easing.CubicOut)
            ];
            await Task.WhenAll(hide);

            // The old pane is hidden only after its fade ends, and not when a switch started
            // meanwhile shows it again; it keeps its shifted translation
            // and zero opacity, which the next switch does not reset when it becomes the new pane
            // again.
            if (_panes[_selectedTab - 1] != oldPane) oldPane.IsVisible = false;

            await Task.WhenAll(show);
        }
    }
}
