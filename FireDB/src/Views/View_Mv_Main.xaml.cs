/*
 * Serves as a menu view whose buttons each open one sub-view. The constructor receives the main
 * page and every store the sub-views need, and keeps them in fields. Each click handler builds a
 * new sub-view from the main page plus only the stores that view uses, then hands it to the main
 * page's PushView. No handler keeps the view it creates, so every click builds a fresh instance
 * that shares the same store objects.
 */
using FireDB.Models;
using FireDB.Services;
using FireDB.Services.GetraenkeStore;

namespace FireDB.Views;

public partial class View_Mv_Main : ContentView
{
    private readonly MainPage _mainPage;
    private readonly IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> _storeFahrzeug;
    private readonly IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> _storeEinsatz;
    private readonly IDataStoreStringId<KoAtExDokuReadDto, KoAtExDokuCreateDto, KoAtExDokuUpdateDto> _storeKoAtEx;
    private readonly DokumenteStore _storeDokumente;
    private readonly FahrtenbuchStore _fahrtenbuchStore;
    private readonly IMessageService _msg;
    private readonly GetraenkeLagerStore _lagerStore;
    private readonly GetraenkeCheckoutStore _checkoutStore;
    private readonly GetraenkeKasseStore _kasseStore;

    public View_Mv_Main(MainPage mainPage, IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> storeFahrzeug, IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> storeEinsatz, IDataStoreStringId<KoAtExDokuReadDto, KoAtExDokuCreateDto, KoAtExDokuUpdateDto> storeKoAtEx, DokumenteStore storeDokumente, FahrtenbuchStore fahrtenbuchStore, IMessageService msg, GetraenkeLagerStore lagerStore, GetraenkeCheckoutStore checkoutStore, GetraenkeKasseStore kasseStore)
    {
        InitializeComponent();

        _mainPage = mainPage;
        _storeFahrzeug = storeFahrzeug;
        _storeEinsatz = storeEinsatz;
        _storeKoAtEx = storeKoAtEx;
        _storeDokumente = storeDokumente;
        _fahrtenbuchStore = fahrtenbuchStore;
        // Only these four arguments are null-checked, and a null one throws here at construction
        // rather than when its sub-view opens. The other stores are kept as given.
        _msg = msg ?? throw new ArgumentNullException(nameof(msg));
        _lagerStore = lagerStore ?? throw new ArgumentNullException(nameof(lagerStore));
        _checkoutStore = checkoutStore ?? throw new ArgumentNullException(nameof(checkoutStore));
        _kasseStore = kasseStore ?? throw new ArgumentNullException(nameof(kasseStore));
    }

    void Mv_Dokumente_Clicked(object sender, EventArgs e)
    {
        ContentView view = new View_Dokumente(_mainPage, _storeDokumente);
        _mainPage.PushView(view);
    }

    void Mv_Maschinisten_Clicked(object sender, EventArgs e)
    {
        // The Fahrzeug store goes only to this view, and the Einsatz store only to the KoAtEx
        // view.
        ContentView view = new View_Maschinisten(_mainPage, _storeFahrzeug, _fahrtenbuchStore);
        _mainPage.PushView(view);
    }

    void Mv_Getraenke_Clicked(object sender, EventArgs e)
    {
        // Receives all three drink stores together, as the same instances on every click.
        ContentView view = new View_GetraenkeKonto(_mainPage, _lagerStore, _checkoutStore, _kasseStore);
        _mainPage.PushView(view);
    }

    void Mv_Ausbildung_Clicked(object sender, EventArgs e)
    {
        // Gets only the main page and no store.
        ContentView view = new View_Ausbildung(_mainPage);
        _mainPage.PushView(view);
    }

    void Mv_KoAtExDoku_Clicked(object sender, EventArgs e)
    {
        ContentView view = new View_KoAtExDoku(_mainPage, _storeEinsatz, _storeKoAtEx);
        _mainPage.PushView(view);
    }

    void Mv_Nachrichten_Clicked(object sender, EventArgs e)
    {
        View_Nachrichtendienst view = new(_mainPage, _msg);
        _mainPage.PushView(view);
    }
}
