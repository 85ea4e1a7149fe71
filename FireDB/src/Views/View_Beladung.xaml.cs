/*
 * Shows the vehicles from the vehicle store as a list sorted by type, loading them as soon as the
 * view is built. Picking a vehicle opens a loading-plan popup for it on the current host page. The
 * popup gets the loading store, the main page and the fixed pool id. Load errors are shown as an
 * alert rather than thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Extensions;
using FireDB.Models;
using FireDB.Services;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
namespace FireDB.Views;

public partial class View_Beladung : ContentView
{
    private readonly MainPage _mainPage;
    private readonly IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> _fahrzeugeStore;
    private readonly IDataStoreStringId<BeladungItemReadDto, BeladungItemCreateDto, BeladungItemUpdateDto> _storeBeladung;

    /// <summary>
    /// Bound once as ItemsSource in the constructor, so clearing and refilling it in LoadAsync
    /// updates the list without rebinding.
    /// </summary>
    private readonly ObservableCollection<FahrzeugReadDto> _fahrzeuge = new();

    private const string poolId = "00000000-0000-0000-0000-000000000001";

    public View_Beladung(
        MainPage mainPage,
        IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> fahrzeugeStore,
        IDataStoreStringId<BeladungItemReadDto, BeladungItemCreateDto, BeladungItemUpdateDto> storeBeladung)
    {
        InitializeComponent();

        _mainPage = mainPage ?? throw new ArgumentNullException(nameof(mainPage));
        _fahrzeugeStore = fahrzeugeStore ?? throw new ArgumentNullException(nameof(fahrzeugeStore));
        _storeBeladung = storeBeladung ?? throw new ArgumentNullException(nameof(storeBeladung));

        CvFahrzeuge.ItemsSource = _fahrzeuge;

        // Not awaited: the constructor returns before loading ends, and any exception is caught
        // inside LoadAsync.
        LoadAsync();
    }

    private Page GetHostPage()
    {
        // Fallback order is the first window's page, then UiHost, then the injected main page.
        return Application.Current?.Windows?.FirstOrDefault()?.Page
               ?? UiHost.GetHostPage()
               ?? _mainPage;
    }

    private async Task LoadAsync()
    {
        try
        {
            _fahrzeuge.Clear();

            var items = await _fahrzeugeStore.GetAllAsync();

            // Sorted by fahrzeug_typ before adding, so the list shows vehicles grouped by type.
            foreach (var f in items.OrderBy(x => x.fahrzeug_typ).ToList())
                _fahrzeuge.Add(f);
        }
        catch (Exception ex)
        {
            await GetHostPage().DisplayAlert("Beladung", ex.Message, "OK");
        }
    }

    private async void OnFahrzeugSelected(object sender, SelectionChangedEventArgs e)
    {
        var f = e.CurrentSelection?.FirstOrDefault() as FahrzeugReadDto;

        // optisch Auswahl wieder neutral
        CvFahrzeuge.SelectedItem = null;

        if (f == null)
            return;

        var host = GetHostPage();

        var popup = new Views.Popups.BeladungPlanPopup(
            mainPage: _mainPage,
            hostPage: host,
            store: _storeBeladung,
            fahrzeug: f,
            poolId: poolId
        );

        // Waits until the popup is closed.
        await host.ShowPopupAsync(popup);
    }
}
