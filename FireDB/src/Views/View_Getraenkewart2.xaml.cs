/*
 * Drives a drinks-management dashboard. It keeps two bound lists: open orders that have no invoice
 * yet, and stock items below their minimum. Both lists are filled when the view loads. Buttons
 * open popups for articles, suppliers, orders, invoices and stock, and after each popup closes
 * only the list it can change is refilled. The till and balance screens are pushed as separate
 * views through the main page. Each async handler catches exceptions and shows the message in an
 * alert when a host page exists.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Microsoft.Maui.Controls;

using CommunityToolkit.Maui.Extensions;

using FireDB.Helpers;
using FireDB.Models;
using FireDB.Models.GetraenkeModels;
using FireDB.Services;
using FireDB.Services.GetraenkeStore;
using FireDB.Views.Popups.GetraenkePopups;

namespace FireDB.Views;

public partial class View_Getraenkewart2 : ContentView, INotifyPropertyChanged
{
    /// <summary>
    /// Used only to push follow-up views; the constructor rejects null, so it is always set.
    /// </summary>
    private readonly MainPage _mainPage;

    private readonly IDataStoreStringId<GetraenkeArtikelReadDto, GetraenkeArtikelCreateDto, GetraenkeArtikelUpdateDto> _storeGetraenkeArtikel;
    /// <summary>
    /// Taken from the service container rather than from a constructor parameter; only the
    /// order-creation popup needs its member summaries.
    /// </summary>
    private readonly QuavivelMemberHttpStore _memberStore;
    private readonly IDataStoreStringId<GetraenkeLieferantReadDto, GetraenkeLieferantCreateDto, GetraenkeLieferantUpdateDto> _storeGetraenkeLieferant;

    private readonly GetraenkeBestellungenStore _bestellungenStore;
    private readonly GetraenkeRechnungenStore _storeGetraenkeRechnungen;

    private readonly GetraenkeLagerStore _lagerStore;
    private readonly GetraenkeVerbrauchStore _verbrauchStore;
    private readonly GetraenkeKasseStore _kasseStore;
    private readonly GetraenkeWartungStore _wartungStore;

    /// <summary>
    /// Both collections keep the same instance for the view's lifetime and are cleared and refilled
    /// in place, so the XAML bindings never need rebinding.
    /// </summary>
    public ObservableCollection<OpenOrderVm> OpenOrders { get; } = new ObservableCollection<OpenOrderVm>();
    public ObservableCollection<StockWarningVm> StockWarnings { get; } = new ObservableCollection<StockWarningVm>();

    public View_Getraenkewart2(
        MainPage mainPage,
        IDataStoreStringId<GetraenkeArtikelReadDto, GetraenkeArtikelCreateDto, GetraenkeArtikelUpdateDto> storeGetraenkeArtikel,
        IDataStoreStringId<GetraenkeLieferantReadDto, GetraenkeLieferantCreateDto, GetraenkeLieferantUpdateDto> storeGetraenkeLieferant,
        GetraenkeBestellungenStore bestellungenStore,
        GetraenkeRechnungenStore storeGetraenkeRechnungen,
        GetraenkeLagerStore lagerStore,
        GetraenkeVerbrauchStore verbrauchStore,
        GetraenkeKasseStore kasseStore,
        GetraenkeWartungStore wartungStore)
    {
        // Must run before anything touches named controls such as CvOpenOrders.
        InitializeComponent();

        _mainPage = mainPage ?? throw new ArgumentNullException(nameof(mainPage));

        _storeGetraenkeArtikel = storeGetraenkeArtikel;
        _memberStore = ServiceHelper.GetRequiredService<QuavivelMemberHttpStore>();
        _storeGetraenkeLieferant = storeGetraenkeLieferant;

        _bestellungenStore = bestellungenStore;
        _storeGetraenkeRechnungen = storeGetraenkeRechnungen;

        _lagerStore = lagerStore;
        _verbrauchStore = verbrauchStore;
        _kasseStore = kasseStore;
        _wartungStore = wartungStore;

        // The XAML binds directly to OpenOrders and StockWarnings on this object.
        BindingContext = this;

        // Loading waits for Loaded because the constructor cannot await the store calls; every
        // Loaded event reloads both lists.
        Loaded += View_Getraenkewart2_Loaded;
    }

    /// <summary>
    /// As an async void handler, any exception that escaped here would not reach a caller, so it is
    /// caught and shown as an alert instead.
    /// </summary>
    private async void View_Getraenkewart2_Loaded(object sender, EventArgs e)
    {
        try
        {
            await ReloadListsAsync();
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    /// <summary>
    /// Runs sequentially, orders first. If loading the orders throws, the stock warnings are not
    /// refreshed in that call.
    /// </summary>
    private async Task ReloadListsAsync()
    {
        await LoadOpenOrdersAsync();
        await LoadStockWarningsAsync();
    }

    // =========================
    // Offene Bestellungen laden (bis Ware eintrifft)
    // =========================
    private async Task LoadOpenOrdersAsync()
    {
        // Clearing before the fetch means a failed request leaves the list empty rather than
        // showing stale entries.
        OpenOrders.Clear();

        // Endpoint liefert: überfällige + zukünftige getätigte Bestellungen, die noch keine Rechnung haben
        var open = await _storeGetraenkeRechnungen.GetBestellungenForPickerAsync();

        // Newest first; a missing date sorts as DateTime.MinValue and so goes last. Example:
        // 05.03., none, 01.04. become 01.04., 05.03., none.
        foreach (var b in open.OrderByDescending(x => x.bestell_datum ?? DateTime.MinValue))
        {
            // A null id becomes "", which the selection handler later rejects. A blank number
            // shows a placeholder, and a missing date shows as an empty string.
            OpenOrders.Add(new OpenOrderVm
            {
                BestellungId = (b.bestellung_id ?? "").Trim(),
                BestellungNummer = string.IsNullOrWhiteSpace(b.bestellnummer) ? "(ohne Nummer)" : b.bestellnummer.Trim(),
                BestellungDatum = b.bestell_datum?.ToString("dd.MM.yyyy") ?? ""
            });
        }
    }



    // Wir verwenden im Getränkewart-Dashboard die bestehende Minimum-Warning-API.
    // Wichtige Felder sind dabei möglichst robust gemappt, falls das DTO noch um Zusatzfelder wächst.
    private async Task LoadStockWarningsAsync()
    {
        // Same clear-then-fetch pattern as the open orders, so an error leaves no stale warnings.
        StockWarnings.Clear();

        var list = await _lagerStore.GetMinimumWarningsAsync();

        foreach (var it in list)
        {
            // Each ReadDecimal call tries the names in order and takes the first usable value; if
            // none is found the card shows 0.
            var bestand = ReadDecimal(it, "bestand", "menge", "anzahl", "lagerbestand", "bestand_ist");
            var minimum = ReadDecimal(it, "minimum_bestand", "minimumBestand", "mindestbestand", "minimum");
            var marke = ReadString(it, "getraenke_marke", "marke");

            // Artikel-Daten aus DTO
            var name = ReadString(it, "getraenke_name", "name", "artikel_name");
            var variante = ReadString(it, "getraenke_variante", "variante");
            var groesse = ReadString(it, "getraenke_groesse", "groesse");

            // Only non-blank parts are joined, so brand "X" with an empty name gives "X"; if both
            // are blank the placeholder is used.
            var markeName = string.Join(" ", new[] { marke, name }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
            if (string.IsNullOrWhiteSpace(markeName))
                markeName = "(Unbekannter Artikel)";

            // Variant "Zero" and size "0,5 l" give "Zero • 0,5 l"; with one part blank there is no
            // separator, and with both blank the text is empty.
            var varianteGroesse = string.Join(" • ", new[] { variante, groesse }.Where(x => !string.IsNullOrWhiteSpace(x)));

            // "0.###" in de-DE drops trailing zeros and uses a comma: 12.5 shows "12,5", 3.0 shows
            // "3", 1.23456 shows "1,235".
            StockWarnings.Add(new StockWarningVm
            {
                MarkeName = markeName,
                VarianteGroesse = varianteGroesse,
                BestandText = bestand.ToString("0.###", System.Globalization.CultureInfo.GetCultureInfo("de-DE")),
                MinimumText = "Minimum: " + minimum.ToString("0.###", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))
            });
        }
    }


    // =========================
    // Helpers
    // =========================
    private static Page? GetHostPage() => UiHost.GetHostPage();

    /// <summary>
    /// If there is no host page the message is dropped silently, so callers never fail because of
    /// the alert itself.
    /// </summary>
    private static async Task ShowAlertAsync(string title, string message)
    {
        var page = GetHostPage();
        if (page is not null)
            await page.DisplayAlert(title, message, "OK");
    }

    /// <summary>
    /// When no host page exists the popup is skipped, and the caller's reload after it still runs.
    /// </summary>
    private static async Task ShowPopupAsync(CommunityToolkit.Maui.Views.Popup popup)
    {
        var page = GetHostPage();
        if (page is not null)
            await page.ShowPopupAsync(popup);
    }

    /// <summary>
    /// Each name is looked up first exactly, then case-insensitively. The first value whose text is
    /// not blank wins and is trimmed, and "" is returned when no name matches.
    /// </summary>
    private static string ReadString(object obj, params string[] propertyNames)
    {
        foreach (var name in propertyNames)
        {
            var prop = obj.GetType().GetRuntimeProperty(name)
                       ?? obj.GetType().GetRuntimeProperties()
                            .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

            if (prop is null) continue;

            // The value's own ToString is used, so non-string properties such as numbers or dates
            // come back in their default text form.
            var val = prop.GetValue(obj)?.ToString();
            if (!string.IsNullOrWhiteSpace(val))
                return val.Trim();
        }
        return "";
    }

    /// <summary>
    /// Typed numeric values are returned directly. Casting a float or double that is NaN, infinite
    /// or out of decimal range throws OverflowException, which the calling handler turns into an
    /// alert.
    /// </summary>
    private static decimal ReadDecimal(object obj, params string[] propertyNames)
    {
        foreach (var name in propertyNames)
        {
            var prop = obj.GetType().GetRuntimeProperty(name)
                       ?? obj.GetType().GetRuntimeProperties()
                            .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

            if (prop is null) continue;

            var raw = prop.GetValue(obj);
            if (raw is null) continue;

            if (raw is decimal dec) return dec;
            if (raw is int i) return i;
            if (raw is long l) return l;
            if (raw is float f) return (decimal)f;
            if (raw is double d) return (decimal)d;

            var s = raw.ToString();
            if (string.IsNullOrWhiteSpace(s)) continue;

            // Parsing with the invariant culture is tried first; de-DE is only used when the
            // invariant parse fails.
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var inv))
                return inv;

            if (decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("de-DE"), out var de))
                return de;
        }

        // If no candidate property exists or parses, the result is zero rather than an exception.
        return 0m;
    }

    // =========================
    // Bedingte Buttons (Popups) – nur Oberfläche / Popups, Logik bleibt in Posts/Popups
    // =========================
    private async void BtnArtikel_Clicked(object sender, EventArgs e)
    {
        try
        {
            // ShowPopupAsync returns only after the popup closes, so the reload sees any article
            // changes made in it.
            await ShowPopupAsync(new Popup_GetraenkeArtikel(_storeGetraenkeArtikel));
            // danach prüfen wir nur die Warnung neu (die offenen Bestellungen ändern sich dadurch nicht)
            await LoadStockWarningsAsync();
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }


    private async void BtnLieferanten_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Supplier edits affect neither list on the dashboard, so nothing is reloaded.
            await ShowPopupAsync(new Popup_GetraenkeLieferanten(_storeGetraenkeLieferant));
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    // =========================
    // Bestellungswesen (Dashboard)
    // =========================
    private async void BtnBestellungAnlegen_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Articles and members are fetched before the popup opens; if either call throws, no
            // popup is shown.
            var artikel = await _storeGetraenkeArtikel.GetAllAsync();
            var membersSummaries = await _memberStore.GetSummariesAsync();
            await ShowPopupAsync(new Popup_GetraenkeBestellung(
                artikel,
                membersSummaries,
                _bestellungenStore));
            // A new order can only add to the open-order list, so the stock warnings are left
            // alone.
            await LoadOpenOrdersAsync();
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    private async void BtnBestellungenVerwalten_Clicked(object sender, EventArgs e)
    {
        try
        {
            await ShowPopupAsync(new Popup_GetraenkeBestellungenLoeschen(_bestellungenStore));
            await LoadOpenOrdersAsync();
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }


    private async void BtnRechnungErstellen_Clicked(object sender, EventArgs e)
    {
        try
        {
            await ShowPopupAsync(new Popup_GetraenkeRechnung(
                _storeGetraenkeRechnungen,
                _storeGetraenkeArtikel,
                _storeGetraenkeLieferant,
                _bestellungenStore));
            // Creating an invoice can remove an order from the open list and may change stock, so
            // both lists are refilled.
            await ReloadListsAsync();
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    private async void BtnRechnungenVerwalten_Clicked(object sender, EventArgs e)
    {
        try
        {
            await ShowPopupAsync(new Popup_GetraenkeRechnungenLoeschen(
                _storeGetraenkeRechnungen));
            await ReloadListsAsync();
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    // =========================
    // Lagerverwaltung (Popup: Einbuchen/Verbrauch/Verschrottung)
    // =========================
    private async void BtnLagerverwaltung_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Booking stock in or out changes stock levels, so only the warnings are refreshed.
            await ShowPopupAsync(new Popup_GetraenkeLagerverwaltung(
                _lagerStore,
                _verbrauchStore));
            await LoadStockWarningsAsync();
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    // =========================
    // Kasse (eigene View)
    // =========================
    private void BtnGetraenkekasse_Clicked(object sender, EventArgs e)
    {
        // wie im FireDB.Client: View pushen statt Popup
        _mainPage.PushView(new View_Getraenkekasse(
            _mainPage,
            _storeGetraenkeRechnungen,   // euer Kassen-Block nutzt weiterhin die Rechnungs-API
            _kasseStore));
    }

    // =========================
    // Bilanz
    // =========================
    private void BtnGetraenkeBilanz_Clicked(object sender, EventArgs e)
    {
        // Bilanz hat (lt. euren Stores) einen eigenen Store
        var bilanzStore = ServiceHelper.GetRequiredService<GetraenkeBilanzStore>();
        // The pushed view has its own store. Nothing is reloaded here because PushView is not
        // awaited.
        _mainPage.PushView(new View_GetraenkeBilanz(_mainPage, bilanzStore));
    }

    // =========================
    // Auswahl (Vorschau) und Neu laden
    // =========================
    private async void CvOpenOrders_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // Clearing SelectedItem raises SelectionChanged again with an empty selection; that
            // second call lands in the null branch and returns, so it shows nothing.
            var selected = e.CurrentSelection?.FirstOrDefault() as OpenOrderVm;
            if (selected is null)
            {
                CvOpenOrders.SelectedItem = null;
                return;
            }

            // Selection sofort wieder löschen
            CvOpenOrders.SelectedItem = null;

            // Catches orders whose id was null when the list was built.
            if (string.IsNullOrWhiteSpace(selected.BestellungId))
            {
                await ShowAlertAsync("Hinweis", "Bestellung konnte nicht geladen werden.");
                return;
            }

            // The list row only carries id, number and date, so the full order is fetched for the
            // preview.
            var preview = await _bestellungenStore.GetBestellungAsync(selected.BestellungId);
            if (preview is null)
            {
                await ShowAlertAsync("Fehler", "Keine Antwort vom Server.");
                return;
            }

            await ShowPopupAsync(new Popup_GetraenkeBestellungenPreview(preview));
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    private async void ReloadOpenOrders_Clicked(object sender, EventArgs e)
    {
        try { await LoadOpenOrdersAsync(); }
        catch (Exception ex) { await ShowAlertAsync("Fehler", ex.Message); }
    }

    private async void ReloadStockWarning_Clicked(object sender, EventArgs e)
    {
        try { await LoadStockWarningsAsync(); }
        catch (Exception ex) { await ShowAlertAsync("Fehler", ex.Message); }
    }

    // =========================
    // PropertyChanged
    // =========================
    public new event PropertyChangedEventHandler? PropertyChanged;

    private void RaiseViewPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    // =========================
    // UI Models
    // =========================
    public sealed class OpenOrderVm
    {
        /// <summary>
        /// These properties raise no change notifications; rows are replaced on each reload, never
        /// edited in place.
        /// </summary>
        public string BestellungId { get; set; } = "";
        public string BestellungNummer { get; set; } = "";
        public string BestellungDatum { get; set; } = "";
    }

    public sealed class StockWarningVm
    {
        /// <summary>
        /// Holds preformatted display text only; all formatting happens in LoadStockWarningsAsync.
        /// </summary>
        public string MarkeName { get; set; } = "";
        public string VarianteGroesse { get; set; } = "";
        public string BestandText { get; set; } = "";
        public string MinimumText { get; set; } = "";
    }
}
