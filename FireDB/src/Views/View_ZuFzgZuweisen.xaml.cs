/*
 * Loads vehicles from the injected store, or from a fallback fetch when none is given, builds the
 * view model from them and shows the first thumbnail's content in the current layer. Tapping a
 * section or thumbnail creates new content that slides in on a second layer while the current
 * layer slides out. After the 280 ms animation, the content moves back into the current layer and
 * the second layer is reset. A version counter ensures that only the most recent slide performs
 * that swap.
 */
using FireDB.Models;
using FireDB.Models.AtemschutzModels;
using FireDB.Services;
using Microsoft.Maui.Controls;
using System.Windows.Input;

namespace FireDB.Views;

public partial class View_ZuFzgZuweisen : ContentView
{
    public MainPage _mainPage;

    private readonly IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto> _storePAGeraet;

    private readonly IDataStoreStringId<PAMaskenReadDto, PAMaskenCreateDto, PAMaskenUpdateDto> _storePAMaske;

    private readonly IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> _storeFahrzeug;

    public ICommand SelectSectionCommand { get; }

    public ICommand ThumbCommand { get; }

    /// <summary>
    /// Incremented by each slide; a slide whose animation ends after a newer one has started skips
    /// the swap.
    /// </summary>
    private int _slideVersion;

    private FzgZuweisungVm Vm => (FzgZuweisungVm)base.BindingContext;

    public View_ZuFzgZuweisen()
    {
        SelectSectionCommand = new Command<SectionZuweisungVm>(OnSectionTapped);
        ThumbCommand = new Command<ThumbZuweisungVm>(OnThumbTapped);
        // Vm casts this BindingContext, so it must remain an FzgZuweisungVm.
        base.BindingContext = new FzgZuweisungVm();
        InitializeComponent();
        CurrentLayer.Content = ViewZuweisungFactories.TextCentered("Lade Fahrzeuge ...");
    }

    public View_ZuFzgZuweisen(
        MainPage mainPage,
        IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto> storePAGeraet,
        IDataStoreStringId<PAMaskenReadDto, PAMaskenCreateDto, PAMaskenUpdateDto> storePAMaske,
        IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> storeFahrzeug)
        : this()
    {
        _mainPage = mainPage;
        _storePAGeraet = storePAGeraet;
        _storePAMaske = storePAMaske;
        _storeFahrzeug = storeFahrzeug;
        // Not awaited; failures are caught inside and shown as text in the current layer.
        _ = InitializeFromDbAsync();
    }

    private async Task InitializeFromDbAsync()
    {
        try
        {
            List<FahrzeugReadDto> allFahrzeuge;
            if (_storeFahrzeug != null)
            {
                allFahrzeuge = (await _storeFahrzeug.GetAllAsync()).ToList();
            }
            else
            {
                allFahrzeuge = await FzgZuweisungVm.FetchFahrzeugeFallbackAsync();
            }

            await Vm.BuildFromFahrzeugeAsync(allFahrzeuge);

            // An empty list, a missing factory or a null result all lead to the "no vehicles"
            // text.
            var thumb = Vm.CurrentThumbnails.Count > 0 ? Vm.CurrentThumbnails[0] : null;
            CurrentLayer.Content = thumb?.ContentFactory?.Invoke()
                               ?? ViewZuweisungFactories.TextCentered("Keine Fahrzeuge in der Datenbank");
        }
        catch (Exception ex)
        {
            CurrentLayer.Content = ViewZuweisungFactories.TextCentered("Fehler: " + ex.Message);
        }
    }

    private async void OnSectionTapped(SectionZuweisungVm section)
    {
        int index = Vm.Sections.IndexOf(section);
        // Ignores sections that are not in the list and repeated taps on the selected one.
        if (index < 0 || index == Vm.SelectedIndex) return;

        // Moving from index 0 to index 2 gives 1, so the new content enters from the right.
        int direction = index > Vm.SelectedIndex ? 1 : -1;
        Vm.SelectedIndex = index;

        // Read after SelectedIndex changes; the section title is used when there is no thumbnail
        // or it yields null.
        var content = Vm.CurrentThumbnails.Count > 0
                        ? Vm.CurrentThumbnails[0]?.ContentFactory?.Invoke()
                        : null;
        content ??= ViewZuweisungFactories.TextCentered(section.Title);

        await SlideToAsync(content, direction);
    }

    private async void OnThumbTapped(ThumbZuweisungVm thumb)
    {
        if (thumb == null) return;
        var view = thumb.ContentFactory?.Invoke()
                   ?? ViewZuweisungFactories.TextCentered("Kein Inhalt");
        await SlideToAsync(view, direction: 1);
    }

    private async Task SlideToAsync(View incoming, int direction)
    {
        if (incoming == null) return;

        // Uses the host width, then this view's own width, then 800 when neither has been measured
        // yet.
        double width = MainHost?.Width > 0 ? MainHost.Width
                      : this.Width > 0 ? this.Width : 800;

        int version = ++_slideVersion;
        // With direction 1 and width 400, NextLayer starts at X = 400, just off the right edge.
        NextLayer.TranslationX = direction * width;
        NextLayer.Content = incoming;
        NextLayer.IsVisible = true;

        var outgoing = CurrentLayer;
        // Both layers move at the same time; in that example the outgoing layer ends at -400.
        await Task.WhenAll(
            outgoing.TranslateTo(-direction * width, 0, 280, Easing.CubicOut),
            NextLayer.TranslateTo(0, 0, 280, Easing.CubicOut));

        // A newer slide has taken over the layers; it performs the swap itself.
        if (version != _slideVersion) return;

        // Nach der Animation: tauschen, NextLayer leeren
        var swapped = NextLayer.Content;
        // Hides and recenters NextLayer for the next slide and resets the outgoing layer to 0, so
        // the current layer shows the swapped content on screen.
        NextLayer.Content = null;
        NextLayer.IsVisible = false;
        NextLayer.TranslationX = 0;
        outgoing.TranslationX = 0;
        CurrentLayer.Content = swapped;
    }
}
