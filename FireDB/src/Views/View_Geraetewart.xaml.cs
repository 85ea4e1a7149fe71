/*
 * Acts as a hub screen with a horizontal track of three pages that slides left and right under the
 * previous and next buttons, plus buttons that push other views onto the main page. The
 * constructor keeps the injected data stores and hub, and each button handler passes the stores
 * its target view needs. Size changes set every page to the viewport width and move the track to
 * the current page, and GoToPageAsync animates between pages while blocking overlapping moves.
 * When the view is detached from its parent, animations are cancelled and the track returns to the
 * first page.
 */
using FireDB.Models;
using FireDB.Models.AtemschutzModels;
using FireDB.Models.GetraenkeModels;
using FireDB.Services;
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public partial class View_Geraetewart : ContentView
{
    /// <summary>
    /// Navigation host; every button handler pushes a newly built view through its PushView.
    /// </summary>
    private readonly MainPage _mainPage;

    /// <summary>
    /// The stores are kept so they can be passed into the views that the button handlers create.
    /// </summary>
    private readonly IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> _storeFahrzeug;
    private readonly IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> _storeEinsatz;
    private readonly IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto> _storeDienst;
    private readonly IDataStoreStringId<KoAtExDokuReadDto, KoAtExDokuCreateDto, KoAtExDokuUpdateDto> _storeKoAtEx;
    private readonly IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto> _storePAGeraet;
    private readonly IDataStoreStringId<PAMaskenReadDto, PAMaskenCreateDto, PAMaskenUpdateDto> _storePAMaske;
    private readonly IDataStoreStringId<FlaschenReadDto, FlaschenCreateDto, FlaschenUpdateDto> _storeFlasche;
    private readonly IDataStoreStringId<LungenautomatenReadDto, LungenautomatenCreateDto, LungenautomatenUpdateDto> _storeLungenautomat;
    private readonly IDataStoreStringId<GrundgeraeteReadDto, GrundgeraeteCreateDto, GrundgeraeteUpdateDto> _storeGrundgeraet;
    private readonly IDataStoreStringId<BeladungItemReadDto, BeladungItemCreateDto, BeladungItemUpdateDto> _storeBeladung;
    private readonly IDataStoreStringId<GetraenkeArtikelReadDto, GetraenkeArtikelCreateDto, GetraenkeArtikelUpdateDto> _storeGetraenkeArtikel;
    private readonly IDataStoreStringId<GetraenkeLieferantReadDto, GetraenkeLieferantCreateDto, GetraenkeLieferantUpdateDto> _storeGetraenkeLieferant;

    /// <summary>
    /// Passed on only to View_Waescherei.
    /// </summary>
    private readonly StoresHub _hub;

    /// <summary>
    /// Stays 0 until the first usable size change, and GoToPageAsync refuses to move while it is 0.
    /// </summary>
    private double _pageWidth = 0;
    /// <summary>
    /// Current page, from 0 to 2; GoToPageAsync sets it only after the slide animation finishes.
    /// </summary>
    private int _pageIndex = 0;
    /// <summary>
    /// True while a slide runs, so a second click cannot start an overlapping animation.
    /// </summary>
    private bool _isAnimating = false;

    /// <summary>
    /// Last viewport width applied, compared against new widths to skip tiny changes.
    /// </summary>
    private double _lastAppliedWidth = 0;
    /// <summary>
    /// OnParentSet cancels and clears this when the view is detached.
    /// </summary>
    private System.Threading.CancellationTokenSource? _loadCts;

    public View_Geraetewart(
        MainPage mainPage,
        IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> storeFahrzeug,
        IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> storeEinsatz,
        IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto> storeDienst,
        IDataStoreStringId<KoAtExDokuReadDto, KoAtExDokuCreateDto, KoAtExDokuUpdateDto> storeKoAtEx,
        IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto> storePAGeraet,
        IDataStoreStringId<PAMaskenReadDto, PAMaskenCreateDto, PAMaskenUpdateDto> storePAMaske,
        IDataStoreStringId<FlaschenReadDto, FlaschenCreateDto, FlaschenUpdateDto> storeFlasche,
        IDataStoreStringId<LungenautomatenReadDto, LungenautomatenCreateDto, LungenautomatenUpdateDto> storeLungenautomat,
        IDataStoreStringId<GrundgeraeteReadDto, GrundgeraeteCreateDto, GrundgeraeteUpdateDto> storeGrundgeraet,
        IDataStoreStringId<BeladungItemReadDto, BeladungItemCreateDto, BeladungItemUpdateDto> storeBeladung,
        IDataStoreStringId<GetraenkeArtikelReadDto, GetraenkeArtikelCreateDto, GetraenkeArtikelUpdateDto> storeGetraenkeArtikel,
        IDataStoreStringId<GetraenkeLieferantReadDto, GetraenkeLieferantCreateDto, GetraenkeLieferantUpdateDto> storeGetraenkeLieferant,
        StoresHub hub)
    {
        InitializeComponent();

        _mainPage = mainPage;

        _storeFahrzeug = storeFahrzeug;
        _storeEinsatz = storeEinsatz;
        _storeDienst = storeDienst;
        _storeKoAtEx = storeKoAtEx;
        _storePAGeraet = storePAGeraet;
        _storePAMaske = storePAMaske;
        _storeFlasche = storeFlasche;
        _storeLungenautomat = storeLungenautomat;
        _storeGrundgeraet = storeGrundgeraet;
        _storeBeladung = storeBeladung;
        _storeGetraenkeArtikel = storeGetraenkeArtikel;
        _storeGetraenkeLieferant = storeGetraenkeLieferant;

        _hub = hub;

        // Explicitly sets the same starting state that OnParentSet restores on detach: first page,
        // no width, no animation.
        _pageIndex = 0;
        _pageWidth = 0;
        _isAnimating = false;
    }

    protected override void OnParentSet()
    {
        base.OnParentSet();

        // If we are removed from the UI tree, make sure the track is not left translated/animated.
        if (Parent is not null)
            return;

        try
        {
            if (SlideTrack != null)
                SlideTrack.CancelAnimations();
        }
        catch
        {
            // Swallow defensive errors; don't let UI cleanup crash the app.
        }

        // Index 0 and TranslationX 0 belong together, so a reattached view starts consistently on
        // the first page.
        _isAnimating = false;
        _pageIndex = 0;
        if (SlideTrack != null)
            SlideTrack.TranslationX = 0;

        // Cancelling before nulling lets any work still holding the token see that it should stop.
        _loadCts?.Cancel();
        _loadCts = null;
    }

    private void ContentView_Geraetewart_Loaded(object sender, EventArgs e)
    {
    }

    private void Root_SizeChanged(object? sender, EventArgs e)
    {
        // Width is 0 or less before the first layout, and sizing pages from it would collapse
        // them.
        if (SlideViewport is null || SlideViewport.Width <= 0)
            return;

        // Avoid recalcs for tiny layout jitter (scrollbar changes, etc.)
        if (Math.Abs(SlideViewport.Width - _lastAppliedWidth) < 0.5)
            return;

        // Example: a viewport 400 wide gives each page 400 and the track 1200; on page index 2 the
        // track shifts to -800.
        _lastAppliedWidth = SlideViewport.Width;
        _pageWidth = SlideViewport.Width;

        Page1.WidthRequest = _pageWidth;
        Page2.WidthRequest = _pageWidth;
        Page3.WidthRequest = _pageWidth;
        SlideTrack.WidthRequest = _pageWidth * 3;

        // Moves the track without animation so the current page stays in view after a resize.
        SlideTrack.TranslationX = -_pageWidth * _pageIndex;
    }

    private async Task GoToPageAsync(int targetIndex)
    {
        // Before the first size change the page width is 0, and every target offset would also be
        // 0.
        if (_isAnimating || _pageWidth <= 0)
            return;

        // Only three pages exist, so valid indices are 0, 1 and 2.
        if (targetIndex < 0 || targetIndex > 2)
            return;

        if (targetIndex == _pageIndex)
            return;

        try
        {
            _isAnimating = true;
            // Slides the track to the target page's offset over 250 ms; the finally block clears
            // the flag even if the animation throws.
            await SlideTrack.TranslateTo(-_pageWidth * targetIndex, 0, 250, Easing.CubicInOut);
            _pageIndex = targetIndex;
        }
        finally
        {
            _isAnimating = false;
        }
    }

    private async void BtnSlideNext_Clicked(object sender, EventArgs e)
    {
        // On the last page the clamp yields the current index, so GoToPageAsync returns without
        // animating.
        await GoToPageAsync(Math.Min(_pageIndex + 1, 2));
    }

    private async void BtnSlidePrev_Clicked(object sender, EventArgs e)
    {
        // On the first page the clamp yields 0, the current index, so nothing moves.
        await GoToPageAsync(Math.Max(_pageIndex - 1, 0));
    }

    private void BtnPADoku_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_PADoku(_mainPage, _storeEinsatz, _storePAGeraet));
    }

    private void BtnPAFlasche_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Flaschen(_mainPage, _storePAGeraet, _storeFlasche));
    }

    private void BtnPAGrundgeraet_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Grundgeraete(_mainPage, _storePAGeraet, _storeGrundgeraet));
    }

    private void BtnPALungenautomat_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Lungenautomaten(_mainPage, _storePAGeraet, _storeLungenautomat));
    }

    private void BtnFahrzeug_editieren_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Fahrzeuge_Main(_mainPage, _storeFahrzeug));
    }

    private void BtnPAGeraet_bauen_Clicked(object sender, EventArgs e)
    {
        // Assembling a device needs the device store plus the cylinder, demand valve and base unit
        // stores.
        _mainPage.PushView(new View_PAGeraet_bauen(
            _mainPage,
            _storePAGeraet,
            _storeFlasche,
            _storeLungenautomat,
            _storeGrundgeraet));
    }

    private void BtnPAMaske_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_PAMasken(_mainPage, _storePAGeraet, _storePAMaske));
    }

    private void BtnWaescherei_Clicked(object sender, EventArgs e)
    {
        // Unlike the other views, this one gets the hub instead of individual stores.
        _mainPage.PushView(new View_Waescherei(_mainPage, _hub));
    }
}
