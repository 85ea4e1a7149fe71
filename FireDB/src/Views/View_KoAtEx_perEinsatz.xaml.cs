/*
 * Shows a list of operations loaded from the KoAtEx document store and opens a detail popup for
 * the one the user taps. The constructor binds the collection view to the Einsaetze collection and
 * starts a load without awaiting it. Refresh reruns the same load, while clearing only empties the
 * local list. Load and popup failures show in the status label and, when a hosting page is found,
 * in an alert.
 */
using CommunityToolkit.Maui.Extensions;
using FireDB.Models;
using FireDB.Services;
using FireDB.Views.Popups;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace FireDB.Views;

public partial class View_KoAtEx_perEinsatz : ContentView
{
    private readonly MainPage _mainPage;
    private readonly KoAtExDokuStore _koAtExStore;


    public ObservableCollection<KoAtExPerEinsatzListDto> Einsaetze { get; }
        = new ObservableCollection<KoAtExPerEinsatzListDto>();

    public View_KoAtEx_perEinsatz(MainPage mainPage, IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> storeEinsatz, IDataStoreStringId<KoAtExDokuReadDto, KoAtExDokuCreateDto, KoAtExDokuUpdateDto> storeKoAtEx)
    {
        InitializeComponent();

        _mainPage = mainPage;

        // The store must be the concrete KoAtExDokuStore, because the load and the popup both use
        // it directly; any other implementation stops construction with an exception.
        if (storeKoAtEx is not KoAtExDokuStore koAtExStore)
            throw new InvalidOperationException("Für View_KoAtEx_perEinsatz muss KoAtExDokuStore per DI registriert werden.");

        _koAtExStore = koAtExStore;

        CvEinsaetze.ItemsSource = Einsaetze;

        // Not awaited: LoadAsync catches its own exceptions, so a failed first load only sets the
        // status text and shows an alert.
        _ = LoadAsync();
    }


    private Page? GetHostingPage()
    {
        return UiHost.GetHostPage(this);
    }


    private void SetStatus(string text)
    {
        LblStatus.Text = text;
    }


    private async Task LoadAsync()
    {
        try
        {
            SetStatus("Lade Einsätze...");
            // Cleared before the await, so the list stays empty while loading and a reload
            // replaces earlier results instead of appending to them.
            Einsaetze.Clear();

            var items = await _koAtExStore.GetEinsaetzeAsync();
            foreach (var item in items)
                Einsaetze.Add(item);

            // Detaching and reattaching the same collection makes the view re-read it in full.
            CvEinsaetze.ItemsSource = null;
            CvEinsaetze.ItemsSource = Einsaetze;
            SetStatus($"{Einsaetze.Count} Einsätze");
        }
        catch (Exception ex)
        {
            SetStatus("Laden fehlgeschlagen");

            var page = GetHostingPage();
            if (page != null)
                await page.DisplayAlert("Fehler", "Einsätze konnten nicht geladen werden: " + ex.Message, "OK");
        }
    }


    private async void BtnAktualisieren_Clicked(object? sender, EventArgs e)
    {
        await LoadAsync();
    }


    private void BtnFelderLeeren_Clicked(object? sender, EventArgs e)
    {
        Einsaetze.Clear();
        CvEinsaetze.ItemsSource = null;
        CvEinsaetze.ItemsSource = Einsaetze;
        SetStatus("Liste geleert");
    }


    private async void CvEinsaetze_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (e.CurrentSelection?.FirstOrDefault() is not KoAtExPerEinsatzListDto item)
                return;

            // Clearing the selection lets the same row be tapped again. The SelectionChanged this
            // raises carries no item and returns at the check above.
            CvEinsaetze.SelectedItem = null;

            var page = GetHostingPage();
            if (page == null)
                return;

            var popup = new Popup_KoAtExPerEinsatzDetail(_koAtExStore, item);
            await page.ShowPopupAsync(popup);
        }
        catch (Exception ex)
        {
            var page = GetHostingPage();
            if (page != null)
                await page.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }
}
