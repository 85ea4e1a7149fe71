/*
 * Builds the administrative start screen in code. It shows a scrollable grid of tiles, and each
 * tile pushes a management view onto the main page or opens a separate window. A footer lets the
 * user pick a Dienst and an Einsatz and export their participation as an XLSX file. The
 * constructor stores the injected stores, builds the layout and only then subscribes to Loaded.
 * The first Loaded fills both pickers and starts one delayed re-fetch that replaces a picker list
 * only when its keys differ. Detaching the view cancels that re-fetch and rearms the first-load
 * guard, and OpenFunctionAreaTarget reaches the same click handlers by string id.
 */
using System.Linq;
using System.Threading;
using FireDB.Client.Api;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Models.AtemschutzModels;
using FireDB.Models.GetraenkeModels;
using FireDB.Services;
using FireDB.Services.Aao;
using FireDB.Services.GetraenkeStore;
using FireDB.Services.KIAvatar;
using FireDB.Services.Platform;
using FireDB.Services.ShiftPlanning;
using MauiControl = Microsoft.Maui.Controls;

namespace FireDB.Views;

/// <summary>
/// Administratives Startmenü als Kacheloberfläche:
/// Mitglieder, Zugriffsberechtigungen, E-Mail-Dienst, Fahrzeuge, Einsatzbericht, Einsätze, KoAtEx, Dienste,
/// Ortswehren, PA Doku, PA Flaschen, PA Grundgeräte, Lungenautomaten, PA Bauen, PA Masken, Fahrzeug-Zuweisung, Schutzkleidung,
/// Dienstkleidung, Kleidung Zuweisen, Wäscherei, DME Orga, Wehr Info, Dokumente Orga, Mitgliedergruppen,
/// Abteilung-Info, Beladung, Verbrauch, Mitglieder Karte, Getränkewart, KI-Avatar, Einsatzmedien, Presseberichte,
/// Gebäudepläne, Taktik-Zeichen Editor, Telefon-Schnittstelle, Fahrzeug-Tableau, Rote Seiten, Materialverleih,
/// Einsatzdokumentation, Alarm- und Ausrückeordnung, Schichtplan, Datenbankbereinigung.
/// </summary>
public partial class View_Admin : MauiControl.ContentView
{
    /// <summary>
    /// Describes one tile. Title becomes the label under the icon and Icon is the image source.
    /// Clicked runs when the icon or the tile is tapped. AutomationId, when given, is put on the
    /// ImageButton so UI automation can find that tile.
    /// </summary>
    private sealed record AdminMenuItem(
        string Title,
        string Icon,
        Action Clicked,
        string? AutomationId = null);

    /// <summary>
    /// Resource keys that TryGetStyle looks up in the application resources. A key that is absent,
    /// or that holds something other than a Style, leaves the control with its default look instead
    /// of failing.
    /// </summary>
    private const string StyleAdminWorkAreaBorder = "AdminWorkAreaBorder";
    private const string StyleAdminMenuTile = "AdminMenuTile";
    private const string StyleAdminMenuImageButton = "AdminMenuImageButton";
    private const string StyleAdminMenuTitle = "AdminMenuTitle";
    private const string StyleAdminFooterCaption = "AdminFooterCaption";
    private const string StyleAdminFooterPicker = "AdminFooterPicker";
    private const string StyleAdminFooterButton = "AdminFooterButton";
    private const string StyleAdminScrollHintRail = "AdminScrollHintRail";
    private const string StyleAdminScrollHintLabel = "AdminScrollHintLabel";

    /// <summary>
    /// Host page used for every navigation via PushView and every alert. It also supplies the API
    /// client behind the exports, the access administration object and the client factory for the
    /// reset view.
    /// </summary>
    private readonly MainPage _mainPage;

    /// <summary>
    /// The stores arrive through the constructor and are only handed on to child views. The
    /// exceptions are _storeDienst and _storeEinsatz, which this view also queries to fill the
    /// footer pickers.
    /// </summary>
    private readonly IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> _storeFahrzeug;
    private readonly IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> _storeEinsatz;
    private readonly IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto> _storeDienst;
    private readonly IDataStoreStringId<KoAtExDokuReadDto, KoAtExDokuCreateDto, KoAtExDokuUpdateDto> _storeKoAtEx;
    private readonly IDataStoreStringId<OrtswehrReadDto, OrtswehrCreateDto, OrtswehrUpdateDto> _storeOrtswehr;

    private readonly IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto> _storePAGeraet;
    private readonly IDataStoreStringId<PAMaskenReadDto, PAMaskenCreateDto, PAMaskenUpdateDto> _storePAMaske;
    private readonly IDataStoreStringId<FlaschenReadDto, FlaschenCreateDto, FlaschenUpdateDto> _storeFlasche;
    private readonly IDataStoreStringId<LungenautomatenReadDto, LungenautomatenCreateDto, LungenautomatenUpdateDto> _storeLungenautomat;
    private readonly IDataStoreStringId<GrundgeraeteReadDto, GrundgeraeteCreateDto, GrundgeraeteUpdateDto> _storeGrundgeraet;
    private readonly IDataStoreStringId<FunkMelderReadDto, FunkMelderCreateDto, FunkMelderUpdateDto> _storeFunkmelder;
    private readonly IDataStoreStringId<BeladungItemReadDto, BeladungItemCreateDto, BeladungItemUpdateDto> _storeBeladung;

    private readonly IDataStoreStringId<GetraenkeArtikelReadDto, GetraenkeArtikelCreateDto, GetraenkeArtikelUpdateDto> _storeGetraenkeArtikel;
    private readonly IDataStoreStringId<GetraenkeLieferantReadDto, GetraenkeLieferantCreateDto, GetraenkeLieferantUpdateDto> _storeGetraenkeLieferant;

    private readonly GetraenkeBestellungenStore _storeGetraenkeBestellungen;
    private readonly GetraenkeRechnungenStore _storeGetraenkeRechnungen;
    private readonly GetraenkeLagerStore _lagerStore;
    private readonly GetraenkeVerbrauchStore _verbrauchStore;
    private readonly GetraenkeKasseStore _kasseStore;
    private readonly GetraenkeWartungStore _wartungStore;

    private readonly OrtswehrMapStore _mapStore;
    private readonly DokumenteStore _storeDokumente;
    private readonly SchutzKatalogStore _storeSchutzKatalog;
    private readonly MitgliedGruppenStore _storeGruppen;
    private readonly AbteilungInfoStore _storeAbteilungInfo;

    private readonly MitgliedMapStore _storeMitgliedMap;
    private readonly MitgliedMaschinistenAnzeigeStore _maschiAnzeigeStore;

    private readonly TaktikZeichenStore _storeTaktikZeichen;
    private readonly FahrzeugMiniStore _storeFahrzeugMini;

    private readonly GetraenkeBilanzStore _storeGetraenkeBilanz;
    /// <summary>
    /// Passed whole to the Dienstkleidung, clothing assignment, laundry, DME and Gerätewart views
    /// instead of single stores.
    /// </summary>
    private readonly StoresHub _hub;

    /// <summary>
    /// Last selection of each footer picker, written by the SelectedIndexChanged handlers and read
    /// by the export buttons. Null means nothing usable is selected.
    /// </summary>
    private EinsatzReadDto? _ausgewaehlterEinsatz;
    private DienstReadDto? _ausgewaehlterDienst;

    /// <summary>
    /// Created in BuildDienstEinsatzFooter rather than in markup, so they exist only after
    /// BuildShell has run. The Loaded handler, the refresh task and the selection handlers all rely
    /// on that.
    /// </summary>
    private MauiControl.Picker DienstPicker;
    private MauiControl.Picker EinsatzPicker;

    public View_Admin(
        MainPage mainPage,
        IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> storeFahrzeug,
        IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> storeEinsatz,
        IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto> storeDienst,
        IDataStoreStringId<KoAtExDokuReadDto, KoAtExDokuCreateDto, KoAtExDokuUpdateDto> storeKoAtEx,
        IDataStoreStringId<OrtswehrReadDto, OrtswehrCreateDto, OrtswehrUpdateDto> storeOrtswehr,

        IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto> storePAGeraet,
        IDataStoreStringId<PAMaskenReadDto, PAMaskenCreateDto, PAMaskenUpdateDto> storePAMaske,
        IDataStoreStringId<FlaschenReadDto, FlaschenCreateDto, FlaschenUpdateDto> storeFlasche,
        IDataStoreStringId<LungenautomatenReadDto, LungenautomatenCreateDto, LungenautomatenUpdateDto> storeLungenautomat,
        IDataStoreStringId<GrundgeraeteReadDto, GrundgeraeteCreateDto, GrundgeraeteUpdateDto> storeGrundgeraet,
        IDataStoreStringId<FunkMelderReadDto, FunkMelderCreateDto, FunkMelderUpdateDto> storeFunkmelder,
        IDataStoreStringId<BeladungItemReadDto, BeladungItemCreateDto, BeladungItemUpdateDto> storeBeladung,

        IDataStoreStringId<GetraenkeArtikelReadDto, GetraenkeArtikelCreateDto, GetraenkeArtikelUpdateDto> storeGetraenkeArtikel,
        IDataStoreStringId<GetraenkeLieferantReadDto, GetraenkeLieferantCreateDto, GetraenkeLieferantUpdateDto> storeGetraenkeLieferant,
        GetraenkeBestellungenStore storeGetraenkeBestellungen,
        GetraenkeRechnungenStore storeGetraenkeRechnungen,
        GetraenkeLagerStore lagerStore,
        GetraenkeVerbrauchStore verbrauchStore,
        GetraenkeKasseStore kasseStore,
        GetraenkeWartungStore wartungStore,

        DokumenteStore storeDokumente,
        SchutzKatalogStore storeSchutzKatalog,
        MitgliedGruppenStore storeGruppen,
        AbteilungInfoStore storeAbteilungInfoStore,
        MitgliedMapStore storeMitgliedMap,

        MitgliedMaschinistenAnzeigeStore maschiAnzeigeStore,

        TaktikZeichenStore storeTaktikZeichen,
        FahrzeugMiniStore storeFahrzeugMini,

        GetraenkeBilanzStore storeGetraenkeBilanz,
        OrtswehrMapStore mapStore,
        StoresHub hub)
    {
        // Must run first, because it creates RootGrid from the markup, and BuildShell then clears
        // and refills that grid.
        InitializeComponent();

        _mainPage = mainPage;
        _storeFahrzeug = storeFahrzeug;
        _storeEinsatz = storeEinsatz;
        _storeDienst = storeDienst;
        _storeKoAtEx = storeKoAtEx;
        _storeOrtswehr = storeOrtswehr;

        _storePAGeraet = storePAGeraet;
        _storePAMaske = storePAMaske;
        _storeFlasche = storeFlasche;
        _storeLungenautomat = storeLungenautomat;
        _storeGrundgeraet = storeGrundgeraet;
        _storeFunkmelder = storeFunkmelder;
        _storeBeladung = storeBeladung;

        _storeGetraenkeArtikel = storeGetraenkeArtikel;
        _storeGetraenkeLieferant = storeGetraenkeLieferant;
        _storeGetraenkeBestellungen = storeGetraenkeBestellungen;
        _storeGetraenkeRechnungen = storeGetraenkeRechnungen;
        _lagerStore = lagerStore;
        _verbrauchStore = verbrauchStore;
        _kasseStore = kasseStore;
        _wartungStore = wartungStore;

        _mapStore = mapStore;
        _storeDokumente = storeDokumente;
        _storeSchutzKatalog = storeSchutzKatalog;
        _storeGruppen = storeGruppen;
        _storeAbteilungInfo = storeAbteilungInfoStore;

        _storeMitgliedMap = storeMitgliedMap;
        _maschiAnzeigeStore = maschiAnzeigeStore;

        _storeTaktikZeichen = storeTaktikZeichen;
        _storeFahrzeugMini = storeFahrzeugMini;

        _storeGetraenkeBilanz = storeGetraenkeBilanz;
        _hub = hub;

        // BuildShell runs before the Loaded subscription, so the pickers already exist when
        // ContentView_Admin_Loaded assigns their ItemsSource.
        BuildShell();
        Loaded += ContentView_Admin_Loaded;
    }

    /// <summary>
    /// Runs on both attach and detach. Attaching returns early. Detaching cancels any pending
    /// background refresh and clears _loadedOnce, so the next Loaded after re-attaching loads the
    /// picker lists again instead of being skipped by the guard.
    /// </summary>
    protected override void OnParentSet()
    {
        base.OnParentSet();

        if (Parent is not null)
        {
            return;
        }

        // Cancelling stops the pending refresh at its Task.Delay or at its cancellation check,
        // before it touches the pickers.
        _refreshCts?.Cancel();
        _refreshCts = null;
        _loadedOnce = false;
    }

    /// <summary>
    /// Rebuilds RootGrid from scratch, discarding whatever the markup put there. Row 0, with star
    /// height, takes the tile area. Row 1, with auto height, takes the picker/export footer, so the
    /// footer keeps its own height and the tiles get all remaining space.
    /// </summary>
    private void BuildShell()
    {
        RootGrid.RowDefinitions.Clear();
        RootGrid.ColumnDefinitions.Clear();
        RootGrid.Children.Clear();
        RootGrid.RowSpacing = 8;
        RootGrid.Padding = 0;
        RootGrid.BackgroundColor = Colors.Transparent;

        RootGrid.RowDefinitions.Add(new MauiControl.RowDefinition { Height = GridLength.Star }); // Arbeitsbereich
        RootGrid.RowDefinitions.Add(new MauiControl.RowDefinition { Height = GridLength.Auto }); // Picker/Export

        // Added without Grid.SetRow, so it lands in row 0 by default.
        var menuArea = BuildMenuArea();
        RootGrid.Children.Add(menuArea);

        var dienstEinsatzFooter = BuildDienstEinsatzFooter();
        MauiControl.Grid.SetRow(dienstEinsatzFooter, 1);
        RootGrid.Children.Add(dienstEinsatzFooter);
    }

    /// <summary>
    /// Creates one tile per BuildMenuItems entry in array order and wraps them in a vertical
    /// ScrollView. The static scroll hint rail goes on the right, and everything is framed in the
    /// work-area border.
    /// </summary>
    private MauiControl.View BuildMenuArea()
    {
        // Row direction with wrapping fills tiles left to right and then starts a new row.
        var tileGrid = new MauiControl.FlexLayout
        {
            Direction = Microsoft.Maui.Layouts.FlexDirection.Row,
            Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
            AlignItems = Microsoft.Maui.Layouts.FlexAlignItems.Start,
            AlignContent = Microsoft.Maui.Layouts.FlexAlignContent.Start,
            JustifyContent = Microsoft.Maui.Layouts.FlexJustify.Start,
            Padding = new Microsoft.Maui.Thickness(8),
            Margin = new Microsoft.Maui.Thickness(0)
        };

        var menuItems = BuildMenuItems();

        foreach (var item in menuItems)
        {
            tileGrid.Children.Add(CreateMenuTile(item));
        }

        // With ScrollBarVisibility.Always the bar stays visible even when all tiles fit without
        // scrolling.
        var scroll = new MauiControl.ScrollView
        {
            Content = tileGrid,
            Orientation = Microsoft.Maui.ScrollOrientation.Vertical,
            VerticalScrollBarVisibility = Microsoft.Maui.ScrollBarVisibility.Always
        };

        var border = new MauiControl.Border
        {
            Style = TryGetStyle(StyleAdminWorkAreaBorder),
            Padding = new Microsoft.Maui.Thickness(8)
        };

        // The "|" is the middle marker placed between the ^ and v labels of the rail.
        border.Content = WrapWithPermanentScrollHint(scroll, "|");

        return border;
    }

    /// <summary>
    /// Builds one tile: the icon on top and the title below in a two-row grid, framed by a styled
    /// Border. The item's action is wired both to the ImageButton's Clicked and to a tap recognizer
    /// on the Border, so tapping the icon or the rest of the tile opens the area.
    /// </summary>
    private MauiControl.View CreateMenuTile(AdminMenuItem item)
    {
        var image = new MauiControl.ImageButton
        {
            Source = item.Icon,
            AutomationId = item.AutomationId,
            Style = TryGetStyle(StyleAdminMenuImageButton),
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = MauiControl.LayoutOptions.Center,
            VerticalOptions = MauiControl.LayoutOptions.Center
        };
        // Sender and arguments are discarded. Clicked is the record's Action, for example a
        // wrapper that calls BtnDienst_anlegen_Clicked(this, EventArgs.Empty).
        image.Clicked += (_, __) => item.Clicked();

        var text = new MauiControl.Label
        {
            Text = item.Title,
            Style = TryGetStyle(StyleAdminMenuTitle),
            HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
            VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center
        };

        var content = new MauiControl.Grid
        {
            RowDefinitions =
            {
                new MauiControl.RowDefinition { Height = GridLength.Auto },
                new MauiControl.RowDefinition { Height = GridLength.Auto }
            },
            RowSpacing = 8,
            VerticalOptions = MauiControl.LayoutOptions.Start
        };

        content.Children.Add(image);
        MauiControl.Grid.SetRow(text, 1);
        content.Children.Add(text);

        var tile = new MauiControl.Border
        {
            Style = TryGetStyle(StyleAdminMenuTile),
            Content = content
        };

        // Covers the title and padding of the tile, which the ImageButton's Clicked does not
        // reach.
        var recognizer = new MauiControl.TapGestureRecognizer();
        recognizer.Tapped += (_, __) => item.Clicked();
        tile.GestureRecognizers.Add(recognizer);

        return tile;
    }

    /// <summary>
    /// Builds the footer grid. Columns 0–1 hold the Dienst picker and its Export button, and column
    /// 2 is a fixed 16-unit column holding a thin divider. Columns 3–4 hold the Einsatz picker and
    /// its button, and the star column 5 takes the remaining width so the controls stay packed on
    /// the left. Captions sit in row 0; pickers and buttons sit in row 1.
    /// </summary>
    private MauiControl.View BuildDienstEinsatzFooter()
    {
        // ItemDisplayBinding paths are plain strings matched against the DTO property names also
        // used in the refresh (dienstnummer, einsatznummer). A renamed property would not be
        // caught by the compiler here.
        MauiControl.Picker dienstPicker = new MauiControl.Picker
        {
            Style = TryGetStyle(StyleAdminFooterPicker),
            ItemDisplayBinding = new MauiControl.Binding("dienstnummer")
        };
        // Kept in the field so that the Loaded handler, the refresh task and the selection handler
        // can all reach this picker.
        DienstPicker = dienstPicker;
        DienstPicker.SelectedIndexChanged += DienstPicker_SelectedIndexChanged;

        MauiControl.Picker einsatzPicker = new MauiControl.Picker
        {
            Style = TryGetStyle(StyleAdminFooterPicker),
            ItemDisplayBinding = new MauiControl.Binding("einsatznummer")
        };
        EinsatzPicker = einsatzPicker;
        EinsatzPicker.SelectedIndexChanged += EinsatzPicker_SelectedIndexChanged;

        // The two Export buttons share text and style but are separate instances, each with its
        // own handler.
        MauiControl.Button dienstExport = new MauiControl.Button
        {
            Text = "Export",
            Style = TryGetStyle(StyleAdminFooterButton)
        };
        dienstExport.Clicked += Btn_Dienstbeteiligung_Export_Clicked;

        MauiControl.Button einsatzExport = new MauiControl.Button
        {
            Text = "Export",
            Style = TryGetStyle(StyleAdminFooterButton)
        };
        einsatzExport.Clicked += Btn_Einsatzbeteiligung_Export_Clicked;

        MauiControl.Grid footerGrid = new MauiControl.Grid
        {
            ColumnDefinitions =
            {
                new MauiControl.ColumnDefinition { Width = GridLength.Auto },
                new MauiControl.ColumnDefinition { Width = GridLength.Auto },
                new MauiControl.ColumnDefinition { Width = new GridLength(16) },
                new MauiControl.ColumnDefinition { Width = GridLength.Auto },
                new MauiControl.ColumnDefinition { Width = GridLength.Auto },
                new MauiControl.ColumnDefinition { Width = GridLength.Star }
            },
            RowDefinitions =
            {
                new MauiControl.RowDefinition { Height = GridLength.Auto },
                new MauiControl.RowDefinition { Height = GridLength.Auto }
            },
            ColumnSpacing = 8,
            RowSpacing = 2
        };

        // The caption has no SetRow or SetColumn call, so it sits at column 0, row 0.
        footerGrid.Children.Add(new MauiControl.Label { Text = "Dienst", Style = TryGetStyle(StyleAdminFooterCaption) });
        MauiControl.Grid.SetRow(DienstPicker, 1);
        footerGrid.Children.Add(DienstPicker);

        MauiControl.Grid.SetColumn(dienstExport, 1);
        MauiControl.Grid.SetRow(dienstExport, 1);
        footerGrid.Children.Add(dienstExport);

        MauiControl.BoxView divider = new MauiControl.BoxView
        {
            WidthRequest = 1,
            BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#55FFFFFF"),
            HorizontalOptions = MauiControl.LayoutOptions.Center
        };
        MauiControl.Grid.SetColumn(divider, 2);
        // Spanning both rows makes the divider run beside the captions and the controls alike.
        MauiControl.Grid.SetRowSpan(divider, 2);
        footerGrid.Children.Add(divider);

        MauiControl.Label einsatzLabel = new MauiControl.Label
        {
            Text = "Einsatz",
            Style = TryGetStyle(StyleAdminFooterCaption)
        };
        MauiControl.Grid.SetColumn(einsatzLabel, 3);
        footerGrid.Children.Add(einsatzLabel);

        MauiControl.Grid.SetColumn(EinsatzPicker, 3);
        MauiControl.Grid.SetRow(EinsatzPicker, 1);
        footerGrid.Children.Add(EinsatzPicker);

        MauiControl.Grid.SetColumn(einsatzExport, 4);
        MauiControl.Grid.SetRow(einsatzExport, 1);
        footerGrid.Children.Add(einsatzExport);

        // The fixed HeightRequest of 96 sets the height that row 1 of RootGrid, sized Auto, gives
        // to the footer.
        MauiControl.Border footerBorder = new MauiControl.Border
        {
            Style = TryGetStyle(StyleAdminWorkAreaBorder),
            Padding = new Microsoft.Maui.Thickness(12),
            HeightRequest = 96,
            Content = footerGrid
        };

        return footerBorder;
    }

    /// <summary>
    /// Array order is the tile order on screen. Most entries call a named click handler with this
    /// and EventArgs.Empty, the same handlers OpenFunctionAreaTarget calls. Ortsbrandmeister,
    /// Einsatzleiter, Getraenkewart Verwaltung, Gerätewart, Fahrzeug-Dashboard and Export / Import
    /// build their view inline and have no target id. Only the AAO and Schichtplan tiles carry an
    /// AutomationId.
    /// </summary>
    private IReadOnlyList<AdminMenuItem> BuildMenuItems()
    {
        // Icons can repeat across tiles. Getraenkewart pushes View_Getraenkewart2 with the main
        // page and the Kasse store, while Getraenkewart Verwaltung pushes View_Getraenkewart
        // without either.
        return new[]
        {
            new AdminMenuItem("Mitglieder", "btn_mitglied_anlegen.png", () => BtnMitglied_Anlegen_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Zugriffsberechtigungen", "btn_zugriffsberechtigungen.png", () => BtnZugriffsberechtigungen_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Email-Dienst", "btn_emaileingang.png", () => BtnEmailEingang_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Fahrzeuge", "btn_fahrzeug_anlegen.png", () => BtnFahrzeug_anlegen_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Einsatzbericht", "btn_einsatzbericht.png", () => BtnEinsatzbericht_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Einsätze", "btn_einsatz_anlegen.png", () => BtnEinsatz_anlegen_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("KoAtEx per Einsatz", "btn_koatexdoku.png", () => BtnKoAtEx_perEinsatz_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Dienste", "btn_dienst_anlegen.png", () => BtnDienst_anlegen_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Ortsbrandmeister", "btn_ortsbrandmeister.png", () => _mainPage.PushView(new View_Ortsbrandmeister(_mainPage, _storeFahrzeug, _storeEinsatz, _storeDienst, _maschiAnzeigeStore)), null),
            new AdminMenuItem("Einsatzleiter", "btn_einsatzleiter.png", () => _mainPage.PushView(new View_Einsatzleiter(_mainPage, _storeFahrzeug, _storeEinsatz, _storeDienst)), null),
            new AdminMenuItem("Ortswehren", "btn_ortswehr.png", () => Btn_ortswehren_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("PA Doku", "btn_pa_doku.png", () => BtnPADoku_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("PA-Flaschen", "btn_paflasche.png", () => BtnPAFlasche_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("PA-Grundgeräte", "btn_pagrundgeraet.png", () => BtnPAGrundgeraet_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Lungenautomaten", "btn_palungenautomat.png", () => BtnPALungenautomat_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("PA Bauen", "btn_patraeger.png", () => Btn_PAGeraet_bauen_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("PA Masken", "btn_pamaske.png", () => Btn_PAMasken_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Fahrzeug-Zuweisung", "btn_fzgzuweisung.png", () => Btn_ZuFzgZuweisen_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Schutzkleidung", "btn_kleidungsauber.png", () => Btn_SchutzkleidungOrga_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Dienstkleidung", "btn_ausruestung.png", () => Btn_Ausruestung_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Kleidung Zuweisen", "btn_ausruestungzuweisung.png", () => Btn_AusruestungZuweisung_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Wäscherei", "btn_waschen.png", () => Btn_Waescherei_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("DME Orga", "btn_funkmelder_orga.png", () => Btn_FunkmelderOrga_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Wehr Info", "btn_wehrinfo.png", () => Btn_Wehrinfo_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Dokumente Orga", "btn_dokumenteorga.png", () => Btn_DokumenteOrga_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Mitgliedergruppen", "btn_mitgliedgruppe.png", () => Btn_MitgliedGruppe_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Abteilung-Info", "btn_abteilunginfo.png", () => Btn_AbteilungInfo_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Beladung", "btn_beladung.png", () => BtnBeladung_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Verbrauch", "btn_verbrauch.png", () => BtnVerbrauch_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Mitglieder Karte", "btn_mitgliederkarte.png", () => BtnMitgliederKarte_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Getraenkewart", "btn_getraenkewart.png", () => BtnGetraenkewart_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Getraenkewart Verwaltung", "btn_getraenkewart.png", () => _mainPage.PushView(new View_Getraenkewart(_storeGetraenkeArtikel, _storeGetraenkeLieferant, _storeGetraenkeBestellungen, _storeGetraenkeRechnungen, _lagerStore, _verbrauchStore, _wartungStore)), null),
            new AdminMenuItem("Gerätewart", "btn_geraetewart.png", () => _mainPage.PushView(new View_Geraetewart(_mainPage, _storeFahrzeug, _storeEinsatz, _storeDienst, _storeKoAtEx, _storePAGeraet, _storePAMaske, _storeFlasche, _storeLungenautomat, _storeGrundgeraet, _storeBeladung, _storeGetraenkeArtikel, _storeGetraenkeLieferant, _hub)), null),
            new AdminMenuItem("KI-Avatar", "btn_kiavatar.png", () => BtnKIAvatar_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Einsatzmedien", "btn_dokumenteorga.png", () => Btn_FirstGlimpseMedia_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Presseberichte", "btn_pressesprecher.png", () => Btn_Presse_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Gebäudepläne", "btn_gebaeudeplaene.png", () => Btn_Gebaeudeplaene_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Taktik-Zeichen Editor", "btn_taktikzeichen.png", () => BtnTaktikZeichen_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Telefon-Schnittstelle", "btn_telefonschnittstelle.png", () => Btn_TelefonSchnittstelle_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Rote Seiten", "btn_roteseiten.png", () => Btn_RoteSeiten_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Materialverleih", "btn_materialverleih.png", () => Btn_MaterialVerleih_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Fahrzeug-Tableau", "btn_fahrzeugtableau.png", () => BtnVehicleTableau_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Fahrzeug-Dashboard", "btn_fahrzeugtableau.png", () => _mainPage.PushView(new View_Fahrzeuge(_mainPage)), null),
            new AdminMenuItem("Einsatzdokumentation", "btn_einsatzdokumentation.png", () => BtnEinsatzDokumentation_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Alarm- und Ausrückeordnung", "btn_aao.png", () => BtnAao_Clicked(this, EventArgs.Empty), "Admin_AAO_Open"),
            new AdminMenuItem("Schichtplan", "btn_shiftplanning.png", () => BtnShiftPlanning_Clicked(this, EventArgs.Empty), "Admin_ShiftPlanning_Open"),
            new AdminMenuItem("Datenbankbereinigung", "btn_reset.png", () => BtnDatabaseReset_Clicked(this, EventArgs.Empty), null),
            new AdminMenuItem("Export / Import", "btn_export.png", () => _mainPage.PushView(new View_Export(_mainPage)), null)
        };
    }

    /// <summary>
    /// Places the scroll content in a star column and a rail in an auto column to its right. The
    /// rail shows "^" at the top, the hint text in the stretched middle row and "v" at the bottom.
    /// It is shown whether or not the content overflows and does not react to scrolling.
    /// </summary>
    private MauiControl.View WrapWithPermanentScrollHint(
        MauiControl.View scrollableContent,
        string hintText)
    {
        var rail = new MauiControl.Grid
        {
            RowDefinitions =
            {
                new MauiControl.RowDefinition { Height = GridLength.Auto },
                new MauiControl.RowDefinition { Height = GridLength.Star },
                new MauiControl.RowDefinition { Height = GridLength.Auto }
            }
        };

        rail.Children.Add(new MauiControl.Label
        {
            Text = "^",
            Style = TryGetStyle(StyleAdminScrollHintLabel)
        });

        var middle = new MauiControl.Label
        {
            Text = hintText,
            Style = TryGetStyle(StyleAdminScrollHintLabel)
        };
        MauiControl.Grid.SetRow(middle, 1);
        rail.Children.Add(middle);

        var bottom = new MauiControl.Label
        {
            Text = "v",
            Style = TryGetStyle(StyleAdminScrollHintLabel)
        };
        MauiControl.Grid.SetRow(bottom, 2);
        rail.Children.Add(bottom);

        var railBorder = new MauiControl.Border
        {
            Style = TryGetStyle(StyleAdminScrollHintRail),
            Content = rail
        };

        var contentGrid = new MauiControl.Grid
        {
            ColumnDefinitions =
            {
                new MauiControl.ColumnDefinition { Width = GridLength.Star },
                new MauiControl.ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 6
        };

        contentGrid.Children.Add(scrollableContent);

        MauiControl.Grid.SetColumn(railBorder, 1);
        contentGrid.Children.Add(railBorder);

        return contentGrid;
    }

    /// <summary>
    /// Application.Current can be null, so the ?. chain yields bool?, and comparing with true
    /// treats null as not found. A resource under the key that is not a Style also gives null
    /// through the as cast. A null Style leaves the control on its default look.
    /// </summary>
    private static MauiControl.Style? TryGetStyle(string key)
    {
        return MauiControl.Application.Current?.Resources.TryGetValue(key, out var resource) == true
            ? resource as MauiControl.Style
            : null;
    }

    /// <summary>
    /// Maps a target id to the click handler the matching tile uses, runs it and returns true. An
    /// unknown or null id hits the default arm and returns false without doing anything. Most ids
    /// share the firedb.view.admin. prefix, but access rights use firedb.admin.access and the reset
    /// uses firedb.system.database_reset. String matching is case-sensitive, so
    /// "FIREDB.VIEW.ADMIN.AAO" returns false.
    /// </summary>
    public bool OpenFunctionAreaTarget(string targetId)
    {
        Action? openTarget = targetId switch
        {
            "firedb.view.admin.members"
                => () => BtnMitglied_Anlegen_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.email_service"
                => () => BtnEmailEingang_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.vehicles"
                => () => BtnFahrzeug_anlegen_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.incident_reports"
                => () => BtnEinsatzbericht_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.incidents"
                => () => BtnEinsatz_anlegen_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.koatex"
                => () => BtnKoAtEx_perEinsatz_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.services"
                => () => BtnDienst_anlegen_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.stations"
                => () => Btn_ortswehren_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.pa_documentation"
                => () => BtnPADoku_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.pa_bottles"
                => () => BtnPAFlasche_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.pa_base_devices"
                => () => BtnPAGrundgeraet_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.pa_lung_demand_valves"
                => () => BtnPALungenautomat_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.pa_assembly"
                => () => Btn_PAGeraet_bauen_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.pa_masks"
                => () => Btn_PAMasken_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.pa_vehicle_assignment"
                => () => Btn_ZuFzgZuweisen_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.protective_clothing"
                => () => Btn_SchutzkleidungOrga_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.service_clothing"
                => () => Btn_Ausruestung_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.clothing_assignment"
                => () => Btn_AusruestungZuweisung_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.laundry"
                => () => Btn_Waescherei_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.radio_pagers"
                => () => Btn_FunkmelderOrga_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.station_info"
                => () => Btn_Wehrinfo_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.documents"
                => () => Btn_DokumenteOrga_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.member_groups"
                => () => Btn_MitgliedGruppe_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.department_info"
                => () => Btn_AbteilungInfo_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.loading"
                => () => BtnBeladung_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.consumption"
                => () => BtnVerbrauch_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.member_map"
                => () => BtnMitgliederKarte_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.beverages"
                => () => BtnGetraenkewart_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.ai_avatar"
                => () => BtnKIAvatar_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.incident_media"
                => () => Btn_FirstGlimpseMedia_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.press_reports"
                => () => Btn_Presse_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.building_plans"
                => () => Btn_Gebaeudeplaene_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.tactical_symbols"
                => () => BtnTaktikZeichen_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.telephony"
                => () => Btn_TelefonSchnittstelle_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.red_pages"
                => () => Btn_RoteSeiten_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.material_rental"
                => () => Btn_MaterialVerleih_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.vehicle_tableau"
                => () => BtnVehicleTableau_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.incident_documentation"
                => () => BtnEinsatzDokumentation_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.aao"
                => () => BtnAao_Clicked(this, EventArgs.Empty),
            "firedb.view.admin.shiftplanning"
                => () => BtnShiftPlanning_Clicked(this, EventArgs.Empty),
            "firedb.admin.access"
                => () => BtnZugriffsberechtigungen_Clicked(this, EventArgs.Empty),
            "firedb.system.database_reset"
                => () => BtnDatabaseReset_Clicked(this, EventArgs.Empty),
            _ => null
        };

        // Resolving to an Action first lets the method report false before any view is created.
        if (openTarget is null)
        {
            return false;
        }

        openTarget();
        return true;
    }

    #region Loaded / Refresh

    /// <summary>
    /// Guards the first Loaded so the picker load runs once per attachment. OnParentSet resets it
    /// on detach.
    /// </summary>
    private bool _loadedOnce = false;
    /// <summary>
    /// Cancels the one pending background refresh. It is replaced on each StartBackgroundRefresh
    /// call, and cancelled and dropped on detach.
    /// </summary>
    private CancellationTokenSource? _refreshCts;

    /// <summary>
    /// First load of the footer pickers. Both store queries start before either is awaited, so they
    /// run concurrently. Null results become empty lists, the lists are assigned on the main
    /// thread, and then a delayed second fetch starts. A failure in either query surfaces through
    /// Task.WhenAll and ends in an error alert.
    /// </summary>
    private async void ContentView_Admin_Loaded(object? sender, EventArgs e)
    {
        // The flag is set before the first await, so a second Loaded raised while loading is still
        // in progress is skipped as well.
        if (_loadedOnce) return;
        _loadedOnce = true;

        try
        {
            // Lets the handler return to its caller before the store queries start; the rest
            // continues as a queued continuation.
            await Task.Yield();

            var diensteTask = _storeDienst.GetAllAsync();
            var einsaetzeTask = _storeEinsatz.GetAllAsync();

            // WhenAll only waits here. A faulted task throws at this point, and the awaits below
            // merely pick up the results of finished tasks.
            await Task.WhenAll(diensteTask, einsaetzeTask);

            var dienste = (await diensteTask)?.ToList() ?? new List<DienstReadDto>();
            var einsaetze = (await einsaetzeTask)?.ToList() ?? new List<EinsatzReadDto>();

            // The pickers receive new List instances from ToList, and the later refresh compares
            // against exactly these objects.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                DienstPicker.ItemsSource = dienste;
                EinsatzPicker.ItemsSource = einsaetze;
            });

            // Reached only after a successful first load, so a failed load never schedules a
            // refresh.
            StartBackgroundRefresh();
        }
        catch (Exception ex)
        {
            // _loadedOnce stays true after a failure, so the load is not retried until the view is
            // detached and attached again.
            await _mainPage.DisplayAlert("Fehler (Laden)", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Schedules one delayed re-fetch, not a repeating poll. After 600 ms both stores are queried
    /// again, and each picker's list is replaced only if its keys differ from the current
    /// ItemsSource. An earlier refresh is cancelled first. Cancellation and every other exception
    /// are swallowed, so a failed refresh leaves the pickers as they were.
    /// </summary>
    private void StartBackgroundRefresh()
    {
        _refreshCts?.Cancel();
        _refreshCts = new CancellationTokenSource();
        var ct = _refreshCts.Token;

        // Passing ct to Task.Run as well means a token cancelled before the task starts keeps it
        // from running at all.
        _ = Task.Run(async () =>
        {
            try
            {
                // On cancellation the delay throws OperationCanceledException, which the first
                // catch below absorbs.
                await Task.Delay(600, ct);

                var diensteTask = _storeDienst.GetAllAsync();
                var einsaetzeTask = _storeEinsatz.GetAllAsync();

                await Task.WhenAll(diensteTask, einsaetzeTask);

                var diensteNew = (await diensteTask)?.ToList() ?? new List<DienstReadDto>();
                var einsaetzeNew = (await einsaetzeTask)?.ToList() ?? new List<EinsatzReadDto>();

                // The store calls take no token, so cancellation during the queries is only
                // noticed here, before the pickers are compared or changed.
                if (ct.IsCancellationRequested) return;

                // Comparison is by key. If the current Dienste have numbers ["D1","D2"] and the
                // new ones ["D1","D3"], they differ at index 1, so only DienstPicker is replaced.
                // An ItemsSource that is null, or not an IEnumerable of the DTO type, counts as
                // changed.
                bool diensteChanged = HasListChanged(
                    DienstPicker.ItemsSource as IEnumerable<DienstReadDto>,
                    diensteNew,
                    x => x.dienstnummer);

                bool einsaetzeChanged = HasListChanged(
                    EinsatzPicker.ItemsSource as IEnumerable<EinsatzReadDto>,
                    einsaetzeNew,
                    x => x.einsatznummer);

                // Leaving an unchanged ItemsSource in place avoids swapping out the list the user
                // may be choosing from.
                if (!diensteChanged && !einsaetzeChanged) return;

                // Picker updates are posted to the main thread because this code runs on a
                // thread-pool thread.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (diensteChanged)
                        DienstPicker.ItemsSource = diensteNew;

                    if (einsaetzeChanged)
                        EinsatzPicker.ItemsSource = einsaetzeNew;
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        }, ct);
    }

    /// <summary>
    /// Returns true when oldItems is null, when the counts differ, or when any position holds a
    /// different key under ordinal comparison. Order matters: old ["A","B"] against new ["B","A"]
    /// returns true at index 0. Null keys map to "", so old ["A",null] against new ["A",""] returns
    /// false.
    /// </summary>
    private static bool HasListChanged<T>(
        IEnumerable<T>? oldItems,
        List<T> newItems,
        Func<T, string?> keySelector)
    {
        // No previous list means the new one must be shown.
        if (oldItems is null) return true;

        var oldKeys = oldItems.Select(x => keySelector(x) ?? "").ToList();
        var newKeys = newItems.Select(x => keySelector(x) ?? "").ToList();

        // Checking the counts first keeps the indexed loop below from running past the shorter
        // list.
        if (oldKeys.Count != newKeys.Count) return true;

        for (int i = 0; i < oldKeys.Count; i++)
        {
            if (!string.Equals(oldKeys[i], newKeys[i], StringComparison.Ordinal))
                return true;
        }

        return false;
    }
    #endregion

    #region SelectedIndexChanged

    /// <summary>
    /// SelectedItem is null when nothing is selected, and the as cast also yields null for an item
    /// of another type. The export handler checks for that null.
    /// </summary>
    private void EinsatzPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        _ausgewaehlterEinsatz = EinsatzPicker.SelectedItem as EinsatzReadDto;
    }

    private void DienstPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        _ausgewaehlterDienst = DienstPicker.SelectedItem as DienstReadDto;
    }
    #endregion

    /// <summary>
    /// Like most handlers here, it creates a new view on every click and pushes it onto the main
    /// page; nothing is cached between clicks. The signature takes sender and EventArgs so the tile
    /// lambdas and OpenFunctionAreaTarget can pass this and EventArgs.Empty.
    /// </summary>
    private void BtnMitglied_Anlegen_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Mitglieder_Main(_mainPage, _storeFahrzeug, _maschiAnzeigeStore));
    }

    private void BtnEmailEingang_Clicked(object sender, EventArgs e)
    {
        // These services are resolved when the tile is clicked rather than injected, so a missing
        // registration only shows up when this tile is used.
        var emailService = ServiceHelper.GetRequiredService<IEmailMonitorService>();
        var assistantHost = ServiceHelper.GetRequiredService<AssistantContextHost>();
        _mainPage.PushView(new View_EmailEingang(_mainPage, emailService, assistantHost));
    }

    private void BtnEinsatz_anlegen_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Einsaetze_Main(_mainPage, _storeEinsatz));
    }

    private void BtnKoAtEx_perEinsatz_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_KoAtEx_perEinsatz(_mainPage, _storeEinsatz, _storeKoAtEx));
    }

    private void BtnFahrzeug_anlegen_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Fahrzeuge_Main(_mainPage, _storeFahrzeug));
    }

    private void BtnEinsatzbericht_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Einsatzbericht_Main(_mainPage, _storeEinsatz));
    }

    private void BtnDienst_anlegen_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Dienste_Main(_mainPage, _storeDienst));
    }

    private void Btn_ortswehren_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Ortswehren(_mainPage, _storeOrtswehr, _mapStore));
    }

    private void BtnPADoku_Clicked(object sender, EventArgs e)
    {
        // PA Doku receives the Einsatz store alongside the PA device store.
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

    private void Btn_PAGeraet_bauen_Clicked(object sender, EventArgs e)
    {
        // Building a PA device needs the device store plus the bottle, lung demand valve and base
        // device stores, passed in this order.
        _mainPage.PushView(new View_PAGeraet_bauen(
            _mainPage, _storePAGeraet, _storeFlasche, _storeLungenautomat, _storeGrundgeraet));
    }

    private void Btn_PAMasken_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_PAMasken(_mainPage, _storePAGeraet, _storePAMaske));
    }

    private void Btn_ZuFzgZuweisen_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_ZuFzgZuweisen(_mainPage, _storePAGeraet, _storePAMaske, _storeFahrzeug));
    }

    private void Btn_SchutzkleidungOrga_Clicked(object sender, EventArgs e)
    {
        // The six per-item clothing stores are resolved at click time; the injected catalog store
        // is passed last.
        _mainPage.PushView(new View_SchutzkleidungOrga(
            _mainPage,
            ServiceHelper.GetRequiredService<SchutzHelmStore>(),
            ServiceHelper.GetRequiredService<SchutzJackeStore>(),
            ServiceHelper.GetRequiredService<SchutzHoseStore>(),
            ServiceHelper.GetRequiredService<SchutzHandschuhePAStore>(),
            ServiceHelper.GetRequiredService<SchutzHandschuheTHStore>(),
            ServiceHelper.GetRequiredService<SchutzStiefelStore>(),
            _storeSchutzKatalog));
    }

    private void Btn_Ausruestung_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_DienstkleidungOrga(_mainPage, _hub));
    }

    private void Btn_AusruestungZuweisung_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_AusruestungZuweisung(_mainPage, _hub));
    }

    private void Btn_Waescherei_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Waescherei(_mainPage, _hub));
    }

    private void Btn_FunkmelderOrga_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_FunkmelderOrga(_mainPage, _hub, _storeFunkmelder));
    }

    private void Btn_Wehrinfo_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_WehrInfo(_mainPage));
    }

    private void Btn_DokumenteOrga_Clicked(object sender, EventArgs e)
    {
        // Unlike the other handlers, this one resolves the bridge from the handler's MauiContext
        // services, so it depends on Handler and MauiContext being set at click time.
        _mainPage.PushView(new View_DokumenteOrga(
            _mainPage,
            _storeDokumente,
            Handler!.MauiContext!.Services.GetRequiredService<FireDB.Services.Pim.PimOrderTemplateAdministrationBridge>()));
    }

    private void Btn_MitgliedGruppe_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_MitgliedGruppe(_mainPage, _storeGruppen));
    }

    private void Btn_AbteilungInfo_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_AbteilungInfo(_mainPage, _storeAbteilungInfo));
    }

    private void BtnBeladung_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Beladung(_mainPage, _storeFahrzeug, _storeBeladung));
    }

    private void BtnVerbrauch_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Verbrauch(_mainPage));
    }

    private void BtnMitgliederKarte_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_MitgliederKarte(_mainPage, _storeMitgliedMap));
    }

    private void BtnGetraenkewart_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Getraenkewart2(
            _mainPage,
            _storeGetraenkeArtikel,
            _storeGetraenkeLieferant,
            _storeGetraenkeBestellungen,
            _storeGetraenkeRechnungen,
            _lagerStore,
            _verbrauchStore,
            _kasseStore,
            _wartungStore));
    }

    private void BtnKIAvatar_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_KIAvatar(_mainPage));
    }

    private void Btn_FirstGlimpseMedia_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_FirstGlimpse_Media(
            _mainPage,
            ServiceHelper.GetRequiredService<FirstGlimpseMediaStore>(),
            _storeFahrzeug));
    }

    private void Btn_Presse_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Presse(
            _mainPage,
            ServiceHelper.GetRequiredService<MediaPortalStore>()));
    }

    private void Btn_Gebaeudeplaene_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_GebaeudeplaeneOrga(
            _mainPage,
            ServiceHelper.GetRequiredService<BuildingPlansApiClient>()));
    }

    private void BtnTaktikZeichen_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_TaktikZeichen(_mainPage, _storeTaktikZeichen, _storeFahrzeugMini));
    }

    private void Btn_TelefonSchnittstelle_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_TelefonSchnittstelle(_mainPage));
    }

    private void Btn_RoteSeiten_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_RoteSeiten(_mainPage));
    }

    private void Btn_MaterialVerleih_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_MaterialVerleih(_mainPage));
    }

    /// <summary>
    /// Opens or brings forward a separate window through the service; nothing is pushed onto the
    /// main page.
    /// </summary>
    private void BtnVehicleTableau_Clicked(object sender, EventArgs e)
    {
        ServiceHelper
            .GetRequiredService<IVehicleTableauWindowService>()
            .OpenOrActivate();
    }

    private void BtnEinsatzDokumentation_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_EinsatzDokumentation(
            _mainPage,
            ServiceHelper.GetRequiredService<IncidentDocumentationApiClient>(),
            _storeEinsatz,
            _storeFahrzeug));
    }

    /// <summary>
    /// The window service returns false when the window does not open, and this handler treats that
    /// as missing permission and shows an alert.
    /// </summary>
    private async void BtnShiftPlanning_Clicked(object sender, EventArgs e)
    {
        var service =
            ServiceHelper.GetRequiredService<IShiftPlanningWindowService>();

        bool opened =
            await service.OpenOrActivateAsync();

        if (!opened)
        {
            await _mainPage.DisplayAlert(
                "Keine Berechtigung",
                "Für den Schichtplan fehlt die erforderliche Berechtigung.",
                "OK");
        }
    }

    /// <summary>
    /// Same pattern as the Schichtplan handler, except that the main page is passed to the window
    /// service.
    /// </summary>
    private async void BtnAao_Clicked(object sender, EventArgs e)
    {
        var service =
            ServiceHelper.GetRequiredService<IAaoWindowService>();

        bool opened =
            await service.OpenOrActivateAsync(_mainPage);

        if (!opened)
        {
            await _mainPage.DisplayAlert(
                "Keine Berechtigung",
                "Für die Alarm- und Ausrückeordnung fehlt die erforderliche Berechtigung.",
                "OK");
        }
    }

    private void BtnZugriffsberechtigungen_Clicked(object sender, EventArgs e)
    {
        // The access rights view takes its administration object from the main page, not from the
        // injected stores.
        _mainPage.PushView(new View_Zugriffsberechtigungen(
            _mainPage,
            _mainPage.AccessAdministration));
    }

    private void BtnDatabaseReset_Clicked(object sender, EventArgs e)
    {
        // Each click builds a new DatabaseResetApiClient over an API client freshly created by the
        // main page.
        _mainPage.PushView(new View_Reset(
            _mainPage,
            new DatabaseResetApiClient(_mainPage.CreateApiClient())));
    }

    #region Export

    /// <summary>
    /// Exports Einsatz participation. It checks that a selection exists and normalizes its number.
    /// It then downloads the XLSX stream from the API, writes it into the Downloads folder under
    /// the user profile and reports the full path. Network and file system failures alike end in
    /// the error alert.
    /// </summary>
    private async void Btn_Einsatzbeteiligung_Export_Clicked(object? sender, EventArgs e)
    {
        try
        {
            // Reads the cached selection from the SelectedIndexChanged handler rather than
            // querying the picker.
            var einsatz = _ausgewaehlterEinsatz;
            if (einsatz is null)
            {
                await _mainPage.DisplayAlert("Hinweis", "Bitte zuerst einen Einsatz wählen.", "OK");
                return;
            }

            // The number is rejected before any API call, so only a 10-digit value reaches the
            // server and the file name.
            var einsatzNrStr = NormalizeEinsatznummer(einsatz.einsatznummer);
            if (einsatzNrStr is null)
            {
                await _mainPage.DisplayAlert("Hinweis", "Ungültige Einsatz-Nummer.", "OK");
                return;
            }

            // The using var disposes the download stream when the try block ends.
            using var stream = await _mainPage.Api.ExportEinsatzteilnahmenXlsxAsync(einsatzNrStr);

            var safeFileName = $"Einsatz_{einsatzNrStr}_Teilnahmen.xlsx";
            // Despite its name, desktop holds the user profile folder, and the file goes into its
            // Downloads subfolder. If that folder does not exist, File.Create throws and the catch
            // shows the message.
            var desktop = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            var downloads = System.IO.Path.Combine(desktop, "Downloads");
            var filePath = System.IO.Path.Combine(downloads, safeFileName);

            // File.Create overwrites an existing file with the same name, so exporting the same
            // Einsatz twice replaces the earlier file.
            using (var fs = System.IO.File.Create(filePath))
            {
                // The inner using block closes the file before the success alert appears.
                await stream.CopyToAsync(fs);
            }

            await _mainPage.DisplayAlert("Export", $"Gespeichert: {filePath}", "OK");
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler (Export)", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Same flow as the Einsatz export, except that the Dienst number is only trimmed and checked
    /// for content rather than validated by format. That is why it is rewritten before it becomes
    /// part of the file name.
    /// </summary>
    private async void Btn_Dienstbeteiligung_Export_Clicked(object? sender, EventArgs e)
    {
        try
        {
            var dienst = _ausgewaehlterDienst;
            if (dienst is null)
            {
                await _mainPage.DisplayAlert("Hinweis", "Bitte zuerst einen Dienst wählen.", "OK");
                return;
            }

            // A null number becomes empty and fails the whitespace check below.
            var dienstNr = (dienst.dienstnummer ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(dienstNr))
            {
                await _mainPage.DisplayAlert("Hinweis", "Ungültige Dienst-Nummer.", "OK");
                return;
            }

            // The trimmed, unreplaced number goes to the API; only the file name uses the replaced
            // form.
            using var stream = await _mainPage.Api.ExportDienstteilnahmenXlsxAsync(dienstNr);

            // Replaces backslash, slash and colon with '-', so "12/3:A" becomes "12-3-A". Every
            // other character passes through unchanged.
            var safeDienstNr = dienstNr
                .Replace('\\', '-')
                .Replace('/', '-')
                .Replace(':', '-');

            var safeFileName = $"Dienst_{safeDienstNr}_Teilnahmen.xlsx";
            var desktop = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            var downloads = System.IO.Path.Combine(desktop, "Downloads");
            var filePath = System.IO.Path.Combine(downloads, safeFileName);

            using (var fs = System.IO.File.Create(filePath))
            {
                await stream.CopyToAsync(fs);
            }

            await _mainPage.DisplayAlert("Export", $"Gespeichert: {filePath}", "OK");
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler (Export)", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Returns the number only if exactly 10 digits remain after trimming whitespace and then
    /// stripping every leading '#'; otherwise returns null. " #1234567890 " becomes "1234567890".
    /// "#123" fails on length. "# 1234567890" fails because the space after '#' remains, leaving 11
    /// characters.
    /// </summary>
    private static string? NormalizeEinsatznummer(string? raw)
    {
        var t = (raw ?? string.Empty).Trim().TrimStart('#');

        // char.IsDigit also accepts non-ASCII decimal digits, so the check is not limited to 0–9.
        if (t.Length != 10 || !t.All(char.IsDigit))
            return null;

        return t;
    }
    #endregion
}
