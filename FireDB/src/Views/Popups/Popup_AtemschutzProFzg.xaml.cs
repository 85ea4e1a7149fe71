/*
 * Lets the user adjust four non-negative counts (Kabine and Reserve Geräte, Flaschen, Masken) with
 * plus and minus buttons and returns them as an AtemschutzProFzgResult. The constructor clamps the
 * starting values to at least 0 and binds the view to the popup itself. Save closes with the
 * current counts; Cancel closes with no result.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Models;
using System;
using FireDB;

namespace FireDB.Views.Popups;

public partial class Popup_AtemschutzProFzg : Popup<AtemschutzProFzgResult>
{
    public int PaGeraeteKabinePlaetze { get; set; }
    public int PaGeraeteReservePlaetze { get; set; }
    public int PaFlaschenPlaetze { get; set; }
    public int PaMaskenPlaetze { get; set; }

    public Popup_AtemschutzProFzg(int paGeraeteKabine, int paGeraeteReserve, int paFlaschen, int paMasken)
    {
        InitializeComponent();

        // Initialwerte anzeigen (min. 0)
        PaGeraeteKabinePlaetze = Math.Max(0, paGeraeteKabine);
        PaGeraeteReservePlaetze = Math.Max(0, paGeraeteReserve);
        PaFlaschenPlaetze = Math.Max(0, paFlaschen);
        PaMaskenPlaetze = Math.Max(0, paMasken);

        // Binding to itself lets the XAML read the four properties. They raise no change
        // notification on their own, so each button handler calls OnPropertyChanged after changing
        // one.
        BindingContext = this;
    }

    private void IncPaKabine_Clicked(object? sender, EventArgs e)
    {
        PaGeraeteKabinePlaetze++;
        OnPropertyChanged(nameof(PaGeraeteKabinePlaetze));
    }

    private void DecPaKabine_Clicked(object? sender, EventArgs e)
    {
        // Decrements stop at 0, so a count never goes negative; increments have no upper limit.
        if (PaGeraeteKabinePlaetze > 0) PaGeraeteKabinePlaetze--;
        OnPropertyChanged(nameof(PaGeraeteKabinePlaetze));
    }

    private void IncPaReserve_Clicked(object? sender, EventArgs e)
    {
        PaGeraeteReservePlaetze++;
        OnPropertyChanged(nameof(PaGeraeteReservePlaetze));
    }

    private void DecPaReserve_Clicked(object? sender, EventArgs e)
    {
        if (PaGeraeteReservePlaetze > 0) PaGeraeteReservePlaetze--;
        OnPropertyChanged(nameof(PaGeraeteReservePlaetze));
    }

    private void IncFlaschen_Clicked(object? sender, EventArgs e)
    {
        PaFlaschenPlaetze++;
        OnPropertyChanged(nameof(PaFlaschenPlaetze));
    }

    private void DecFlaschen_Clicked(object? sender, EventArgs e)
    {
        if (PaFlaschenPlaetze > 0) PaFlaschenPlaetze--;
        OnPropertyChanged(nameof(PaFlaschenPlaetze));
    }

    private void IncMasken_Clicked(object? sender, EventArgs e)
    {
        PaMaskenPlaetze++;
        OnPropertyChanged(nameof(PaMaskenPlaetze));
    }

    private void DecMasken_Clicked(object? sender, EventArgs e)
    {
        if (PaMaskenPlaetze > 0) PaMaskenPlaetze--;
        OnPropertyChanged(nameof(PaMaskenPlaetze));
    }

    private void Cancel_Clicked(object? sender, EventArgs e)
    {
        // Closing with null returns no counts, so nothing entered in the popup is passed back.
        _ = Dispatcher.Dispatch(async () => await CloseAsync(null));
    }

    private void Save_Clicked(object? sender, EventArgs e)
    {
        // Copies the counts as they stand at this moment; for example, starting from 1 Flaschen
        // and pressing plus twice returns 3.
        var result = new AtemschutzProFzgResult
        {
            PaGeraeteKabinePlaetze = PaGeraeteKabinePlaetze,
            PaGeraeteReservePlaetze = PaGeraeteReservePlaetze,
            PaFlaschenPlaetze = PaFlaschenPlaetze,
            PaMaskenPlaetze = PaMaskenPlaetze
        };
        _ = Dispatcher.Dispatch(async () => await CloseAsync(result));
    }
}
