/*
 * Builds a tabbed assignment view for vehicles. Vehicle records are fetched as JSON and sorted,
 * then three sections are built from them, one per equipment kind, each holding one thumbnail per
 * vehicle. Each thumbnail carries a vehicle image and a factory that builds the detail panel only
 * when it is called. That panel combines a title, a subtitle with a slot bar, a pool area taken
 * from a board chosen by section kind, and the vehicle image. SelectedIndex chooses which
 * section's Thumbnails CurrentThumbnails exposes, and changes to the index or to Sections raise
 * notifications for bindings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Linq;
using System.ComponentModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using FireDB.Models;

namespace FireDB;


/// <summary>
/// Binds a tab bar and a thumbnail list: Sections holds the tabs, SelectedIndex marks the active
/// one, and CurrentThumbnails follows from both.
/// </summary>
public class FzgZuweisungVm : INotifyPropertyChanged
    {

        private int _selectedIndex;
        /// <summary>Aktuell angezeigter Reiter (0..N-1).</summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                // Returning early on an unchanged value avoids redundant notifications; a real
                // change also re-announces CurrentThumbnails because that property is derived from
                // the index.
                if (_selectedIndex == value) return;
                _selectedIndex = value;
                OnPropertyChanged(nameof(SelectedIndex));
                OnPropertyChanged(nameof(CurrentThumbnails));
            }
        }

        /// <summary>Lazy-ItemSource für den aktiven Reiter.</summary>
        public ObservableCollection<ThumbZuweisungVm> CurrentThumbnails =>
            (_selectedIndex >= 0 && _selectedIndex < Sections.Count)
                ? Sections[_selectedIndex].Thumbnails
                : _empty;

        /// <summary>
        /// Shared empty collection returned whenever the index is out of range, for example before
        /// any section exists, so bindings receive an empty list and never null.
        /// </summary>
        private static readonly ObservableCollection<ThumbZuweisungVm> _empty = new();

        // PropertyChanged-Plumbing
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));


        /// <summary>Alle Sektionen (TabBar + lazy Content).</summary>
        public ObservableCollection<SectionZuweisungVm> Sections { get; } = new();

        // bei Aenderung von Sections ggf. den Index neu setzen
        public FzgZuweisungVm()
        {
            // Any add, remove or clear on Sections can change which collection CurrentThumbnails
            // resolves to, so it is re-announced on every change.
            Sections.CollectionChanged += (_, __) =>
            {
                OnPropertyChanged(nameof(CurrentThumbnails));
                if (SelectedIndex < 0 && Sections.Count > 0) SelectedIndex = 0;
            };
            // The field already starts at 0, so this setter call returns early and raises nothing;
            // CurrentThumbnails yields the empty list until sections are added.
            SelectedIndex = 0;
        }


        /// <summary>
        /// Loads the whole vehicle list from the relative "fahrzeug/" endpoint through the shared
        /// client and serializer options; a null body becomes an empty list, and exceptions are not
        /// caught here.
        /// </summary>
        public static async Task<List<FahrzeugReadDto>> FetchFahrzeugeFallbackAsync()
        {
            // 1) Direkt aus zentraler Quelle laden
            var fahrzeuge = await HttpCommon.Http.GetFromJsonAsync<List<FahrzeugReadDto>>("fahrzeug/", HttpCommon.Json)
                          ?? new List<FahrzeugReadDto>();
            return fahrzeuge;
        }


/// <summary>
/// The image box and the slot-bar container share this width, so the slot bar lines up above the
/// image column.
/// </summary>
private const double ImageBoxWidth = 623;      // fix
/// <summary>
/// Upper bound for the image box and pool scroll heights computed in BuildVehicleContent; the lower
/// bound there is 180.
/// </summary>
private const double ImageBoxMaxHeight = 550;  // Zielhöhe
private const double SlotsBarHeight = 38;

/// <summary>
/// Vehicles are filtered and sorted first, the three pools are loaded concurrently and awaited, and
/// only then are the sections rebuilt through BeginInvokeOnMainThread, because the bound
/// collections must change on the UI thread.
/// </summary>
public async Task BuildFromFahrzeugeAsync(List<FahrzeugReadDto> fahrzeuge)
{
    fahrzeuge ??= new List<FahrzeugReadDto>();

    // Vehicles with a blank id are dropped because the id forms image paths and board keys; the
    // rest sort case-insensitively by kennung, then by typ, with null treated as "", so "hlf 1"
    // and "HLF 1" tie and are ordered by typ.
    var ordered = fahrzeuge
        .Where(f => !string.IsNullOrWhiteSpace(f.fahrzeug_id))
        .OrderBy(f => f.fahrzeug_kennung ?? "", StringComparer.OrdinalIgnoreCase)
        .ThenBy(f => f.fahrzeug_typ ?? "", StringComparer.OrdinalIgnoreCase)
        .ToList();
        
// Reiter-Daten im Hintergrund (Pools vorbereiten)
await Task.WhenAll(
    PaPool.LoadAsync(true),
    MaskPool.LoadAsync(true),
    FlPool.LoadAsync(true)
);
        // UI-Thread: Sektionen aufbauen & ersten Reiter setzen
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Clearing raises CollectionChanged, so CurrentThumbnails briefly resolves to the
            // empty list until the first section is added back.
            Sections.Clear();

            // ========== Reiter 1: PA-Geräte ==========
            var thumbsPa = ordered
                .Select(f => BuildThumbForFahrzeug(f, SectionKind.PaGeraete))
                .ToList();
            // Each section gets its own thumbnail list from the same ordered vehicles, differing
            // only in the SectionKind captured by the factory, so tab positions 0, 1 and 2 match
            // PaGeraete, PaMasken and Flaschen.
            Sections.Add(new SectionZuweisungVm("PA-Geräte", thumbsPa));

            // ========== Reiter 2: PA-Masken ==========
            var thumbsMasken = ordered
                .Select(f => BuildThumbForFahrzeug(f, SectionKind.PaMasken))
                .ToList();
            Sections.Add(new SectionZuweisungVm("PA-Masken", thumbsMasken));

            // ========== Reiter 3: Flaschen ==========
           var thumbsFl = ordered
            .Select(f => BuildThumbForFahrzeug(f, SectionKind.Flaschen))
            .ToList();
            Sections.Add(new SectionZuweisungVm("Pressluft-Flaschen", thumbsFl));


            // Reiter 1 ist immer der erste Reiter - Index setzen
            SelectedIndex = 0;

            // TabBar soll anzeigen:
            OnPropertyChanged(nameof(CurrentThumbnails));
        });
    }


    // -------------------- Kind der Seite --------------------
private enum SectionKind
{
    /// <summary>
    /// Only used to choose which board BuildVehicleContent creates; Flaschen is also what the
    /// default arm of that switch produces.
    /// </summary>
    PaGeraete = 0,
    PaMasken = 1,
    Flaschen = 2
}


/// <summary>
/// Null fields fall back to "" except typ, which defaults to "Fahrzeug"; the icon is created once
/// here, while the factory captures kind, the strings and the DTO, and creates a new authenticated
/// image each time it runs.
/// </summary>
private ThumbZuweisungVm BuildThumbForFahrzeug(FahrzeugReadDto f, SectionKind kind)
{
    string fahrzeugId  = f.fahrzeug_id ?? "";
    string kennung     = f.fahrzeug_kennung ?? "";
    string titleText   = f.fahrzeug_typ ?? "Fahrzeug";
    string subtitleText= f.fahrzeug_klarname ?? "";

    // Authentifiziertes Bild anzeigen
    var imagePath = $"fahrzeug/{Uri.EscapeDataString(fahrzeugId)}/bilder/1";
    // The id was escaped with Uri.EscapeDataString, so characters such as "/" or spaces stay
    // inside a single path segment.
    ImageSource icon = HttpCommon.AuthenticatedImage(imagePath);
    return new ThumbZuweisungVm(icon, () => BuildVehicleContent(kind, fahrzeugId, kennung, titleText, subtitleText, HttpCommon.AuthenticatedImage(imagePath),f));
}

// TV-Panel
private View BuildVehicleContent(
    SectionKind kind,
    string fahrzeugId,
    string kennung,
    string titleText,
    string subtitleText,
    ImageSource imageSource,
    FahrzeugReadDto f)
{
    // 2) Titel-Zeile
    var title = new Label {
        Text = titleText, FontSize = 18, HorizontalOptions = LayoutOptions.Start
    };

    // 3) Untertitel + Slots (einzeilig auf gleicher Grundlinie; Slots rechtsbündig)
    var subtitleRow = new Grid {
        ColumnSpacing = 12,
        ColumnDefinitions = {
            new ColumnDefinition { Width = GridLength.Star },   // Text nimmt den Restplatz
            new ColumnDefinition { Width = GridLength.Auto }    // Slotleiste rechtsbündig außen
        }
    };

    // Anzahlen ermitteln – Geräte-Anzahl NUR aus den beiden vorhandenen Feldern
    object? pGsb = f.pa_geraete_kabine_plaetze;   // object?
    object? pGres = f.pa_geraete_reserve_plaetze; // object?
    var pMasken = f.pa_masken_plaetze;        // object?
    var pFlaschen = f.pa_flaschen_plaetze;    // object?

    // A null capacity counts as zero; otherwise Convert.ToInt32 turns the boxed value into an int,
    // so a boxed long 4 becomes 4.
    int nGsb = (pGsb is null) ? 0 : Convert.ToInt32(pGsb);
    int nRes = (pGres is null) ? 0 : Convert.ToInt32(pGres);

    // Device capacity is cabin plus reserve places, so 4 and 2 give 6; Math.Max keeps a negative
    // total from reaching the board factory.
    int nPaGeraete = Math.Max(0, nGsb + nRes);   // Summe, nicht Max
    int nPaMasken  = Math.Max(0, Convert.ToInt32(pMasken));
    int nFlaschen  = Math.Max(0, Convert.ToInt32(pFlaschen));

    // Only one board is built per panel, matching the section that owns the thumbnail; its
    // SlotsBar and PoolArea supply the slot bar and the left pool view.
    CardAssignBoard board = kind switch
    {
        SectionKind.PaGeraete => PaCardsBoard.Create(fahrzeugId, nPaGeraete),
        SectionKind.PaMasken  => MaskCardsBoard.Create(fahrzeugId, nPaMasken),
        _                     => FlCardsBoard.Create(fahrzeugId, nFlaschen)
    };

// Untertitel (wächst innen)
var subtitle = new Label {
    Text = subtitleText,
    FontSize = 26,
    Opacity = 0.8,
    FontAttributes = FontAttributes.Bold | FontAttributes.Italic,
    HorizontalOptions = LayoutOptions.Start,
    VerticalTextAlignment = TextAlignment.Center
};
subtitleRow.Children.Add(subtitle);
Grid.SetColumn(subtitle, 0);

// FIXER Slot-Container (38px Höhe passt exakt zur Leiste), dockt am rechten Außenrand
var slotsContainer = new Grid
{
    WidthRequest = ImageBoxWidth,
    HeightRequest = SlotsBarHeight,
    HorizontalOptions = LayoutOptions.End,
    VerticalOptions = LayoutOptions.Center
};

// The slot container joins the subtitle row only when the board exposes a slot bar; otherwise
// column 1 stays empty and its Auto width collapses to zero.
var slotsView = board.SlotsBar;
if (slotsView is not null)
{
    slotsView.HeightRequest = SlotsBarHeight;
    slotsView.VerticalOptions = LayoutOptions.Center;
    // Centering inside a container as wide as ImageBoxWidth keeps the slots centered above the
    // image box below.
    slotsView.HorizontalOptions = LayoutOptions.Center; // Inhalt auf die ImageBoxWidth zentrieren

    slotsContainer.Children.Add(slotsView);

    // Slots-Container rechtsbündig am Außenrand
    subtitleRow.Children.Add(slotsContainer);
    Grid.SetColumn(slotsContainer, 1);
}


    // Two-column row with an auto-sized caption and a value that takes the remaining width.
    var fahrgestellGrid = new Grid {
    Padding = new Thickness(0, 2),
    ColumnDefinitions = {
        new ColumnDefinition { Width = GridLength.Auto }, // "Kennung"
        new ColumnDefinition { Width = GridLength.Star }  // Wert = Rest
    }
};

var kennungLabel = new Label {
    Text = "Kennung",
    FontAttributes = FontAttributes.Bold,
    Margin = new Thickness(0, 0, 8, 0)
};

var kennungValue = new Label {
    Text = kennung
};

fahrgestellGrid.Children.Add(kennungLabel);
fahrgestellGrid.Children.Add(kennungValue);
Grid.SetColumn(kennungLabel, 0);
Grid.SetColumn(kennungValue, 1);



    // 5) Linker Bereich: Board.PoolArea (G/R im Literal im Board erstellt) mit Scroll
    var poolScroll = new ScrollView {
        Content = board.PoolArea,
        VerticalOptions = LayoutOptions.Fill
    };

    // 6) Linker generischer VerticalStackLayout
    var left = new VerticalStackLayout {
        Spacing = 10,
        HorizontalOptions = LayoutOptions.Fill,
        VerticalOptions = LayoutOptions.Fill
        // Kinder unten einsetzen
    };
    // Kennung sits above the scrollable pool area in the left column.
    left.Children.Add(fahrgestellGrid);
    
    left.Children.Add(poolScroll);

    var previewImage = new Image{
        Source = imageSource,
        Aspect = Aspect.AspectFit,
        HorizontalOptions = LayoutOptions.Start,
        VerticalOptions   = LayoutOptions.Start
    };

    // 7) Rechter IMAGE-Container (feste 623 Breite, dynamische Höhe bis 550)
    var imageBox = new Grid {
        WidthRequest = ImageBoxWidth,
        HeightRequest = ImageBoxMaxHeight,
        HorizontalOptions = LayoutOptions.End,
        VerticalOptions = LayoutOptions.Start
    };
    imageBox.Children.Add(previewImage);

    // 8) Gesamt-Zeile: links variable Breite, rechts FESTE Breite (dadurch wächst der linke Teil bis zum Seitenrand)
    var contentRow = new Grid {
        ColumnSpacing = 12,
        HorizontalOptions = LayoutOptions.Fill,
        VerticalOptions = LayoutOptions.Fill,
        ColumnDefinitions =
        {
            new ColumnDefinition { Width = GridLength.Star },  // Links → nimmt Restbreite
            new ColumnDefinition { Width = GridLength.Auto }   // Rechts → ImageBoxWidth
        },
        RowDefinitions =
        {
            new RowDefinition{ Height=GridLength.Star }
        }
    };
    // AddAt takes the column first and then the row: the left stack goes into the star column, the
    // image box into the auto column.
    contentRow.AddAt(left,     0, 0);
    contentRow.AddAt(imageBox, 1, 0);

    // 9) Root: Titel / Subtitel+Slots / Content
    var root = new Grid {
        Padding = 16,
        HorizontalOptions = LayoutOptions.Fill,
        VerticalOptions = LayoutOptions.Fill,
        RowSpacing = 2,
        RowDefinitions =
        {
            new RowDefinition{ Height=GridLength.Auto },
            new RowDefinition{ Height=GridLength.Auto },
            new RowDefinition{ Height=GridLength.Star }
        }
    };
    // Column 0, rows 0 to 2, stack the title, the subtitle row and the content.
    root.AddAt(title,       0, 0);
    root.AddAt(subtitleRow, 0, 1);
    root.AddAt(contentRow,  0, 2);

    // --- Höhen-Berechnung: Root-Höhe vergüten Titel+Unterzeile, dann setze ich die ImageBox-Höhe exakt ---
    root.SizeChanged += (s, e) =>
    {
        // Skips the measurement pass before layout has given the root a real height.
        if (root.Height <= 0) return;

        double headerH = title.Height + subtitleRow.Height + root.RowSpacing;
        // For example, title 30, subtitle row 38 and spacing 2 give headerH 70; a root height of
        // 700 yields 622, capped to 550; 300 yields 222; 200 yields 122, raised to 180. Both
        // columns receive the same value, so the pool list and the image end at the same line.
        double capped  = Math.Min(ImageBoxMaxHeight, Math.Max(180, root.Height - headerH - 8));
        imageBox.HeightRequest = capped;      // rechter Container max 550, min 180
        poolScroll.HeightRequest = capped;    // beide Spalten gleich hoch
    };

    // A one-off pass with the same formula covers a root whose size is already final, since
    // SizeChanged would then not fire again to set the heights.
    MainThread.BeginInvokeOnMainThread(async () =>
    {
        await Task.Delay(1); // Armer Mann's Layout-Refresh
        var h = root.Height;
        if (h > 0)
        {
            var capped = Math.Min(ImageBoxMaxHeight, Math.Max(180, root.Height - title.Height - subtitleRow.Height - root.RowSpacing - 8));
            imageBox.HeightRequest = capped;
            poolScroll.HeightRequest = capped;
        }
    });

    // Both height passes depend on the handlers wired above and run only after the returned root
    // has been laid out.
    return root;
}
}

/// <summary>
/// Holds the tab title and its own copy of the thumbnails, so later changes to the passed sequence
/// do not reach it.
/// </summary>
public class SectionZuweisungVm
{
    public string Title { get; }
    public ObservableCollection<ThumbZuweisungVm> Thumbnails { get; }

    public SectionZuweisungVm(string title, System.Collections.Generic.IEnumerable<ThumbZuweisungVm> thumbs)
    {
        Title = title;
        // A null sequence yields an empty collection rather than an exception.
        Thumbnails = new ObservableCollection<ThumbZuweisungVm>(thumbs ?? Array.Empty<ThumbZuweisungVm>());
    }
}

/// <summary>
/// Pairs a thumbnail image with a factory for the detail view; nothing in the panel is built until
/// the factory is invoked.
/// </summary>
public class ThumbZuweisungVm
{
    public ImageSource Icon { get; }
    public Func<View> ContentFactory { get; }            // lazy erzeugt rechte Seite
    public ThumbZuweisungVm(ImageSource icon, Func<View> factory)
    { Icon = icon; ContentFactory = factory; }
}

/// <summary>
/// Helpers that each wrap one centered image or label in a padded grid.
/// </summary>
public static class ViewZuweisungFactories
{
    /// <summary>Zentriertes Bild – Platzhalter/Server.</summary>
    public static View ImageCentered(string source)
    {
        // The string is turned into an ImageSource by MAUI's implicit conversion, which reads it
        // as a URI when absolute and as a file otherwise.
        var g = new Grid { Padding = 16 };
        g.Children.Add(new Image
        {
            Source = source,
            Aspect = Aspect.AspectFit,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        });
        return g;
    }

    /// <summary>Nur Text (nice for Status/Hinweise).</summary>
    public static View TextCentered(string text)
    {
        // Same padded-grid pattern as ImageCentered, with a label at a fixed font size of 28.
        var g = new Grid { Padding = 16 };
        g.Children.Add(new Label
        {
            Text = text,
            FontSize = 28,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        });
        return g;
    }
}
