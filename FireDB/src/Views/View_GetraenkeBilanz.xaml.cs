/*
 * A report screen for beverage stock, cash and member journals: the user picks a report type, a
 * date range and an optional article ID, then loads rows or exports a PDF. The picker and entry
 * handlers keep `_reportType` and `_filterId` current. The request builders, `MapRow` and the PDF
 * export all read those two fields when they run. Loading sends a request to
 * `GetraenkeBilanzStore`, clears `Rows` and refills it with `RowVm` items, and reports progress
 * through the bound `InfoText`. The PDF path asks the store for bytes and hands them to
 * CommunityToolkit's `FileSaver`. A user cancel there is silent; other errors raise an alert.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using FireDB.Services.GetraenkeStore;
using FireDB.Models.GetraenkeModels;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Maui.Storage;
using System.Collections.Generic;



namespace FireDB.Views;

public partial class View_GetraenkeBilanz : ContentView, INotifyPropertyChanged
{
    /// <summary>
    /// Used only to show alert dialogs.
    /// </summary>
    private readonly MainPage _mainPage;
    /// <summary>
    /// Supplies both the report rows and the PDF bytes.
    /// </summary>
    private readonly GetraenkeBilanzStore _bilanzStore;

    // Binding
    public string InfoText { get => _infoText; set { _infoText = value; OnViewPropertyChanged(); } }

    /// <summary>
    /// Get-only, so it is cleared and refilled in place; the bound list then follows the
    /// collection-change notifications instead of needing a new instance.
    /// </summary>
    public ObservableCollection<RowVm> Rows { get; } = new ObservableCollection<RowVm>();

    // Settings
    private string _infoText = "Bereit.";
    /// <summary>
    /// The default matches picker index 0. The key strings are compared case-insensitively in the
    /// request builders and in `MapRow`.
    /// </summary>
    private string _reportType = "lager_zeitraum";
    /// <summary>
    /// Null means no article filter; the text handler never leaves an empty or whitespace-only
    /// value here.
    /// </summary>
    private string? _filterId = null;

    public View_GetraenkeBilanz(MainPage mainPage, GetraenkeBilanzStore bilanzStore)
    {
        InitializeComponent();
        // Points the XAML bindings at this view's own `InfoText` and `Rows`.
        BindingContext = this;

        _mainPage = mainPage ?? throw new ArgumentNullException(nameof(mainPage));
        _bilanzStore = bilanzStore ?? throw new ArgumentNullException(nameof(bilanzStore));

        // The default range is the last 30 days up to today.
        DpFrom.Date = DateTime.Today.AddDays(-30);
        DpTo.Date = DateTime.Today;

        // Reports (stabile Auswahl statt Freitext)
        PkReport.Items.Clear();
        // The order of these entries must match the index switch in
        // `PkReport_SelectedIndexChanged`; reordering one side without the other sends the wrong
        // report key.
        PkReport.Items.Add("Lager – Bewegungen Zeitraum (lager_zeitraum)");
        PkReport.Items.Add("Lager – Bestand Stichtag (lager_stichtag)");
        PkReport.Items.Add("Kasse – Journal Zeitraum (kasse_journal)");
        PkReport.Items.Add("Mitglied – Journal Zeitraum (mitglied_journal)");
        PkReport.Items.Add("Lager – Top Abgänge (lager_top_abgaenge)");
        PkReport.Items.Add("Lager – Top Zugänge (lager_top_zugaenge)");
        PkReport.SelectedIndex = 0;

        // Fire-and-forget; `InitializeAsync` catches its own exceptions and shows them as an
        // alert.
        _ = InitializeAsync();
    }

    // -------------------------
    // Init
    // -------------------------
    private async Task InitializeAsync()
    {
        try
        {
            InfoText = "Bereit. Zeitraum wählen und Laden.";
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    // -------------------------
    // UI Events
    // -------------------------
    private void PkReport_SelectedIndexChanged(object sender, EventArgs e)
    {
        // A cleared picker (index -1) or any unknown index falls back to `lager_zeitraum`.
        _reportType = PkReport.SelectedIndex switch
        {
            0 => "lager_zeitraum",
            1 => "lager_stichtag",
            2 => "kasse_journal",
            3 => "mitglied_journal",
            4 => "lager_top_abgaenge",
            5 => "lager_top_zugaenge",
            _ => "lager_zeitraum"
        };
    }

    private void EdArtikelId_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Input "  A12 " is stored as "A12", while "   " or an empty field becomes null, meaning
        // no filter.
        _filterId = (e.NewTextValue ?? "").Trim();
        if (string.IsNullOrWhiteSpace(_filterId))
        {
            _filterId = null;
        }
    }

    // -------------------------
    // Ladefunktionen
    // -------------------------
    private async void Load_Clicked(object sender, EventArgs e)
    {
        // The `Load` button shows alerts for empty results and errors; `Reload` updates only
        // `InfoText`.
        await LoadAsync(showAlerts: true);
    }

    private async void Reload_Clicked(object sender, EventArgs e)
    {
        await LoadAsync(showAlerts: false);
    }

    /// <summary>
    /// Builds the request from the current pickers and fields, awaits the store, then maps each row
    /// with `MapRow` under the current `_reportType`.
    /// </summary>
    private async Task LoadAsync(bool showAlerts)
    {
        try
        {
            InfoText = "Lade…";
            // Rows are cleared before the call, so an empty result or a failure leaves the list
            // empty rather than showing stale data.
            Rows.Clear();

            var req = BuildBilanzRequest();
            var result = await _bilanzStore.GetBilanzAsync(req);

            // A null result and an empty row list are both treated as "no entries".
            if (result?.Rows == null || result.Rows.Count == 0)
            {
                InfoText = "Keine Einträge.";
                if (showAlerts)
                    await _mainPage.DisplayAlert("Info", "Keine Einträge gefunden.", "OK");
                return;
            }

            foreach (var r in result.Rows)
                Rows.Add(MapRow(r));

            InfoText = $"Einträge: {Rows.Count}";
        }
        catch (Exception ex)
        {
            InfoText = "Fehler beim Laden.";
            if (showAlerts)
                await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private GetraenkeBilanzRequestDto BuildBilanzRequest()
    {
        // A picker without a date counts as today.
        var from = DateOnly.FromDateTime(DpFrom.Date ?? DateTime.Today);
        var to = DateOnly.FromDateTime(DpTo.Date ?? DateTime.Today);

        // For `lager_stichtag` only the To date is sent, as `Stichtag`; the From date is ignored.
        if (string.Equals(_reportType, "lager_stichtag", StringComparison.OrdinalIgnoreCase))
        {
            return new GetraenkeBilanzRequestDto { ReportType = _reportType, Stichtag = to, ArtikelId = _filterId };
        }

        return new GetraenkeBilanzRequestDto { ReportType = _reportType, DateFrom = from, DateTo = to, ArtikelId = _filterId };
    }


    /// <summary>
    /// Mirrors `BuildBilanzRequest` and adds a title with dates formatted as dd.MM.yyyy; `Note` is
    /// always empty.
    /// </summary>
    private BilanzPdfRequestDto BuildPdfRequest()
    {
        var from = DateOnly.FromDateTime(DpFrom.Date ?? DateTime.Today);
        var to = DateOnly.FromDateTime(DpTo.Date ?? DateTime.Today);

        var req = new BilanzPdfRequestDto
        {
            ReportType = _reportType,
            ArtikelId = _filterId,
            Title = "Getränke – Bericht",
            Note = ""
        };

        if (string.Equals(_reportType, "lager_stichtag", StringComparison.OrdinalIgnoreCase))
        {
            req.Stichtag = to;
            // The format string uses the current culture, so the date separator can differ from
            // the dots in dd.MM.yyyy.
            req.Title = $"Getränke – Lagerbestand (Stichtag {to:dd.MM.yyyy})";
        }
        else
        {
            req.DateFrom = from;
            req.DateTo = to;
            req.Title = $"Getränke – Bericht ({from:dd.MM.yyyy} bis {to:dd.MM.yyyy})";
        }

        return req;
    }

    private async void Pdf_Clicked(object sender, EventArgs e)
    {
        try
        {
            var req = BuildPdfRequest();
            var bytes = await _bilanzStore.CreateBilanzPdfAsync(req);

            // The file name carries the report key and the day the PDF was generated, for example
            // `Getraenke_Bericht_kasse_journal_` followed by ddMMyyyy.
            await SavePdfAsync($"Getraenke_Bericht_{req.ReportType}_{DateTime.Now:ddMMyyyy}.pdf", bytes);
            await _mainPage.DisplayAlert("OK", "PDF gespeichert.", "OK");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Reached for store errors and for save failures that carry an exception; a user
            // cancel ends in the empty `OperationCanceledException` catch above.
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    // -------------------------
    // File Saver (CommunityToolkit.Maui.Storage)
    // -------------------------
    private static async Task SavePdfAsync(string filename, byte[] bytes)
    {
        // Wraps the bytes for `FileSaver`; the stream is disposed when the method returns.
        using var ms = new MemoryStream(bytes);

        // Nutzt die plattformabhängige Default-Implementierung
        FileSaverResult result = await FileSaver.Default.SaveAsync(filename, ms);

        // A failed result with an exception rethrows it; a failed result without one is treated as
        // a user cancel.
        if (!result.IsSuccessful)
        {
            if (result.Exception != null)
                throw result.Exception;

            throw new OperationCanceledException("Speichern abgebrochen.");
        }
    }

    /// <summary>
    /// Turns one DTO into display text; the branch is chosen by `_reportType`: the journals, the
    /// stock on a key date, the top lists, or else movements.
    /// </summary>
    private RowVm MapRow(GetraenkeBilanzRowDto r)
    {
        // --- helpers
        string NameOrEmpty(string? s) => (s ?? "").Trim();

        // Marke "A" with an empty name gives "A"; if both are blank, `ArtikelName` is used, then a
        // fixed placeholder.
        string BuildMarkeName()
        {
            var marke = NameOrEmpty(r.GetraenkeMarke);
            var name = NameOrEmpty(r.GetraenkeName);
            var left = (marke + " " + name).Trim();
            if (!string.IsNullOrWhiteSpace(left)) return left;

            // fallback: evtl. ArtikelName
            var art = NameOrEmpty(r.ArtikelName);
            if (!string.IsNullOrWhiteSpace(art)) return art;

            return "(Unbekannter Artikel)";
        }

        // "0,5 l" with no variant gives "0,5 l"; with both present the result is variant + " • " +
        // size.
        string BuildVarianteGroesse()
        {
            var var = NameOrEmpty(r.GetraenkeVariante);
            var gr = NameOrEmpty(r.GetraenkeGroesse);

            if (string.IsNullOrWhiteSpace(var) && string.IsNullOrWhiteSpace(gr))
                return "";

            if (!string.IsNullOrWhiteSpace(var) && !string.IsNullOrWhiteSpace(gr))
                return var + " • " + gr;

            if (string.IsNullOrWhiteSpace(var)) return gr;
            return var;
        }

        string BuildWhen()
        {
            // Datum kompakt dd.MM.yyyy
            if (!r.CreatedAt.HasValue) return "";
            // Uses a fixed German culture, so the output does not depend on the device culture.
            return r.CreatedAt.Value.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
        }

        // --- mapping
        // Journalreports: Title/Sub/Menge(EUR)
        if (string.Equals(_reportType, "kasse_journal", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(_reportType, "mitglied_journal", StringComparison.OrdinalIgnoreCase))
        {
            const string SEP = " • ";

            var when = BuildWhen();

            var typ = NameOrEmpty(r.BewegungTyp);
            if (string.IsNullOrWhiteSpace(typ)) typ = "Journal";

            // Without a date the title is just the type, for example "Journal"; the trim below
            // strips stray spaces and bullets from either end.
            var title = string.IsNullOrWhiteSpace(when) ? typ : when + SEP + typ;

            // Journal rows show `AmountEur` as money; a null amount is shown as 0.
            return new RowVm
            {
                Title = title.Trim(' ', '•'),
                Sub = NameOrEmpty(r.Beschreibung),
                Note = NameOrEmpty(r.Bemerkung),
                Menge = r.AmountEur ?? 0m,
                IsCurrency = true
            };
        }

        // Inventory/Top-lists: Title/Sub + Menge; (no_sale in Note)
        {
            var marke = BuildMarkeName();
            var vg = BuildVarianteGroesse();
            // `sub` is used only by the movement fallback; the other branches build the same text
            // inline.
            var sub = string.IsNullOrWhiteSpace(vg) ? marke : marke + "\n" + vg;

            if (string.Equals(_reportType, "lager_stichtag", StringComparison.OrdinalIgnoreCase))
            {
                const string SEP = " • ";
                var title = "Bestand";

                var noteItems = new List<string>();
                // `NoSale` is nullable; only an explicit true adds the marker.
                if (r.NoSale == true) noteItems.Add("No Sale");

                return new RowVm
                {
                    Title = title,
                    Sub = marke + (string.IsNullOrWhiteSpace(vg) ? "" : "\n" + vg),
                    Note = string.Join(SEP, noteItems),
                    Menge = r.Menge,
                    IsCurrency = false
                };
            }

            if (string.Equals(_reportType, "lager_top_abgaenge", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(_reportType, "lager_top_zugaenge", StringComparison.OrdinalIgnoreCase))
            {
                // Both top lists share one layout and differ only in their title.
                var title = string.Equals(_reportType, "lager_top_abgaenge", StringComparison.OrdinalIgnoreCase)
                    ? "Top Abgänge"
                    : "Top Zugänge";

                const string SEP = " • ";

                var noteItems = new List<string>();
                if (r.NoSale == true) noteItems.Add("No Sale");

                return new RowVm
                {
                    Title = title,
                    Sub = marke + (string.IsNullOrWhiteSpace(vg) ? "" : "\n" + vg),
                    Note = string.Join(SEP, noteItems),
                    Menge = r.Menge,
                    IsCurrency = false
                };
            }

            // fallback (z.B. lager_zeitraum)
            {
                const string SEP = " • ";

                var when = BuildWhen();

                var typ = NameOrEmpty(r.BewegungTyp);
                if (string.IsNullOrWhiteSpace(typ)) typ = "Bewegung";

                // Same date-then-type title as the journals, defaulting to "Bewegung".
                var title2 = string.IsNullOrWhiteSpace(when) ? typ : when + SEP + typ;

                var items = new System.Collections.Generic.List<string>();

                if (!string.IsNullOrWhiteSpace(r.Rechnungsnummer))
                {
                    var rn = "Rechnung " + NameOrEmpty(r.Rechnungsnummer);
                    // The position is added only when it is greater than 0, for example "Rechnung
                    // R7 • Pos 3".
                    if (r.RechnungPosition.HasValue && r.RechnungPosition.Value > 0)
                        rn += $" • Pos {r.RechnungPosition.Value}";

                    items.Add(rn);
                }

                if (!string.IsNullOrWhiteSpace(r.KaeuferName)) items.Add(NameOrEmpty(r.KaeuferName));
                if (!string.IsNullOrWhiteSpace(r.Bemerkung)) items.Add(NameOrEmpty(r.Bemerkung));

                var note2 = string.Join(SEP, items);
                // "No Sale" always goes first in the note, ahead of the invoice, buyer and remark
                // parts.
                if (r.NoSale == true)
                    note2 = string.IsNullOrWhiteSpace(note2) ? "No Sale" : "No Sale" + SEP + note2;

                return new RowVm
                {
                    Title = title2.Trim(' ', '•'),
                    Sub = sub,
                    Note = note2,
                    Menge = r.Menge,
                    IsCurrency = false
                };
            }
        }

    }

    /// <summary>
    /// A display-only row. It does not raise change notifications, so edits after it has been added
    /// do not refresh the UI.
    /// </summary>
    public sealed class RowVm
    {
        public string Title { get; set; } = "";
        public string Sub { get; set; } = "";
        public string Note { get; set; } = "";
        public decimal Menge { get; set; }
        public bool IsCurrency { get; set; }

        /// <summary>
        /// For example, 12.5 as currency gives "12.50 €" and 2.5 as a quantity gives "2.5". The
        /// decimal separator follows the current culture.
        /// </summary>
        public string MengeText => IsCurrency ? $"{Menge:0.00} €" : $"{Menge:0.###}";
    }


    /// <summary>
    /// Hides the inherited event. `InfoText` raises this one through `OnViewPropertyChanged` with
    /// the caller's property name.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;
    private void OnViewPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
