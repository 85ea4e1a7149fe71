/*
 * A view that keeps the main page and the vehicle and logbook stores only to pass them on, opening
 * a logbook view through the main page when its button is clicked.
 */
using System;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public partial class View_Maschinisten : ContentView
{
    private readonly MainPage _mainPage;

    private readonly FireDB.Services.IDataStoreStringId<
        FireDB.Models.FahrzeugReadDto,
        FireDB.Models.FahrzeugCreateDto,
        FireDB.Models.FahrzeugUpdateDto
    > _storeFahrzeug;

    private readonly FireDB.Services.FahrtenbuchStore _fahrtenbuchStore;

    public View_Maschinisten(
        MainPage mainPage,
        FireDB.Services.IDataStoreStringId<
            FireDB.Models.FahrzeugReadDto,
            FireDB.Models.FahrzeugCreateDto,
            FireDB.Models.FahrzeugUpdateDto
        > storeFahrzeug,
        FireDB.Services.FahrtenbuchStore fahrtenbuchStore
    )
    {
        // Loads the XAML layout, which is where the click handler below gets attached.
        InitializeComponent();

        _mainPage = mainPage;
        _storeFahrzeug = storeFahrzeug;
        _fahrtenbuchStore = fahrtenbuchStore;
    }

    private void BtnFahrtenbuch_Clicked(object sender, EventArgs e)
    {
        // Each click builds a fresh logbook view with the same page and stores.
        _mainPage.PushView(new View_Fahrtenbuch(_mainPage, _storeFahrzeug, _fahrtenbuchStore));
    }
}
