/*
 * Lists stock items, filters them by the search text, and books a consumption or donation for one
 * tapped item. The constructor binds the list to _items and starts a first load, and each search
 * change reloads it. A tap stores the item in _selectedArtikel, asks for the type in an action
 * sheet, stores a short key in _selectedTyp and opens the overlay. Saving reads both fields, so a
 * tap must come before a save. After a successful save the overlay closes and the list reloads
 * with the current search text.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using FireDB.Models.GetraenkeModels;
using FireDB.Services.GetraenkeStore;

namespace FireDB.Views;

public partial class View_GetraenkeLagerverwaltung : ContentView
{
    private readonly GetraenkeLagerStore _lagerStore;
    private readonly GetraenkeVerbrauchStore _verbrauchStore;

    private readonly ObservableCollection<GetraenkeLagerArtikelReadDto> _items =
        new ObservableCollection<GetraenkeLagerArtikelReadDto>();
    private GetraenkeLagerArtikelReadDto? _selectedArtikel;
    /// <summary>
    /// Set in Artikel_Tapped; while empty, OpenOverlay and save both stop early.
    /// </summary>
    private string _selectedTyp = ""; // dienst|fahrzeug|veranstaltung|spende

    public View_GetraenkeLagerverwaltung(GetraenkeLagerStore lagerStore, GetraenkeVerbrauchStore verbrauchStore)
    {
        InitializeComponent();
        _lagerStore = lagerStore;
        _verbrauchStore = verbrauchStore;

        CvArtikel.ItemsSource = _items;
        // The constructor cannot await; LoadAsync catches its own errors and shows them as an
        // alert.
        _ = LoadAsync();
    }

    /// <summary>
    /// When this is null, callers skip the alert or action sheet without any message.
    /// </summary>
    private static Page? GetHostPage() => FireDB.UiHost.GetHostPage();

    private static async Task ShowAlertAsync(string title, string message)
    {
        var page = GetHostPage();
        if (page != null)
            await page.DisplayAlert(title, message, "OK");
    }

    /// <summary>
    /// Clear runs only after the fetch returns, so if the fetch throws the old list stays and an
    /// alert shows.
    /// </summary>
    private async Task LoadAsync(string? q = null)
    {
        try
        {
            var rows = await _lagerStore.GetLagerArtikelAsync(q);

            _items.Clear();
            foreach (var r in rows.OrderBy(x => x.Name))
                _items.Add(r);
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    private void SbQ_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each text change starts a new load with the new text as the filter.
        _ = LoadAsync(e.NewTextValue);
    }

    private async void Artikel_Tapped(object sender, EventArgs e)
    {
        if (sender is not VisualElement ve) return;
        // A tap counts only if the element's BindingContext is a stock item.
        if (ve.BindingContext is not GetraenkeLagerArtikelReadDto item) return;

        // Stored before the host page check, so it stays set even if the sheet never opens or is
        // cancelled.
        _selectedArtikel = item;

        var page = GetHostPage();
        if (page == null) return;

        var choice = await page.DisplayActionSheet(
            title: item.Name,
            cancel: "Abbrechen",
            destruction: null,
            "Dienstverbrauch",
            "Fahrzeugverbrauch",
            "Veranstaltungsverbrauch",
            "Spende");

        // On cancel or an empty result, the previous _selectedTyp stays unchanged.
        if (choice == "Abbrechen" || string.IsNullOrWhiteSpace(choice))
            return;

        // Maps the button text to the key sent as VerbrauchTyp; unknown text gives "", which
        // OpenOverlay rejects.
        _selectedTyp = choice switch
        {
            "Dienstverbrauch" => "dienst",
            "Fahrzeugverbrauch" => "fahrzeug",
            "Veranstaltungsverbrauch" => "veranstaltung",
            "Spende" => "spende",
            _ => ""
        };

        OpenOverlay();
    }

    private void OpenOverlay()
    {
        if (_selectedArtikel == null || string.IsNullOrWhiteSpace(_selectedTyp)) return;

        LbOverlayTitle.Text = _selectedTyp switch
        {
            "dienst" => "Dienstverbrauch erfassen",
            "fahrzeug" => "Fahrzeugverbrauch erfassen",
            "veranstaltung" => "Veranstaltungsverbrauch erfassen",
            "spende" => "Spende erfassen",
            _ => "Verbrauch"
        };

        // Bestand shows at most three decimals, e.g. 12.5 gives "12.5" and 3 gives "3".
        LbArtikel.Text = $"Artikel: {_selectedArtikel.Name} (Bestand: {_selectedArtikel.Bestand.ToString("0.###", CultureInfo.InvariantCulture)})";

        // Felder ggf. reset
        EnQuelleLabel.Text = "";
        EnQuelleRef.Text = "";
        EnMenge.Text = "";
        EnBemerkung.Text = "";

        Overlay.IsVisible = true;
    }

    private void BtnOverlayCancel_Clicked(object sender, EventArgs e)
    {
        // Only hides the overlay; the selection stays until the next tap.
        Overlay.IsVisible = false;
    }

    private async void BtnOverlaySave_Clicked(object sender, EventArgs e)
    {
        // The comma is replaced by a dot before the invariant parse, so "1,5" and "1.5" both give
        // 1.5; zero, negative or unreadable amounts stop with a hint.
        if (_selectedArtikel == null || string.IsNullOrWhiteSpace(_selectedTyp))
            return;

        // Menge parsen (de/invariant tolerant)
        if (!double.TryParse(EnMenge.Text?.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var menge)
            || menge <= 0)
        {
            await ShowAlertAsync("Hinweis", "Bitte eine gültige Menge > 0 eingeben.");
            return;
        }

        try
        {
            // One trimmed note serves both the booking and its position; blank input becomes null.
            var bem = string.IsNullOrWhiteSpace(EnBemerkung.Text) ? null : EnBemerkung.Text.Trim();

            // One booking dated with today's local date, holding exactly one position for the
            // selected item.
            var dto = new GetraenkeVerbrauchCreateDto
            {
                VerbrauchTyp = _selectedTyp,
                VerbrauchDatum = DateOnly.FromDateTime(DateTime.Now),

                QuelleLabel = string.IsNullOrWhiteSpace(EnQuelleLabel.Text) ? null : EnQuelleLabel.Text.Trim(),
                QuelleRefId = string.IsNullOrWhiteSpace(EnQuelleRef.Text) ? null : EnQuelleRef.Text.Trim(),
                Bemerkung = bem,

                Positionen = new List<GetraenkeVerbrauchPositionCreateDto>
                {
                    new GetraenkeVerbrauchPositionCreateDto
                    {
                        ArtikelId = _selectedArtikel.GetraenkeArtikelId,
                        Menge = menge,
                        Bemerkung = bem // Position erbt die Bemerkung
                    }
                }
            };

            // If this throws, the overlay stays open with its input, so the user can retry.
            await _verbrauchStore.CreateAsync(dto);

            // The reload passes the current search text, so the filter is kept.
            Overlay.IsVisible = false;

            // refresh
            await LoadAsync(SbQ.Text);
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }
}
