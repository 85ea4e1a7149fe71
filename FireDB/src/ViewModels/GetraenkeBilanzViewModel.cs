/*
 * Drives a drinks report screen. The view sets ReportType, DateFrom, DateTo and an optional
 * ArtikelId. LoadAsync turns these into a request for GetraenkeBilanzStore and maps each returned
 * row into a display RowVm, and BuildPdfRequest builds the matching PDF request from the same
 * settings. ReportType decides both the request shape (a single Stichtag date for lager_stichtag,
 * a date range otherwise) and how rows are rendered. Only InfoText raises change notifications;
 * the filter values are plain auto-properties, and the view watches Rows directly.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using FireDB.Models.GetraenkeModels;
using FireDB.Services.GetraenkeStore;

namespace FireDB.ViewModels;

/// <summary>
/// ViewModel für Getränke-Bericht/Bilanz nach API-Vertrag:
/// - lager_stichtag: date_to dient als Stichtag
/// - lager_zeitraum: date_from + date_to
/// - lager_transaktion: date_from + date_to
/// - lager_top_abgaenge / lager_top_zugaenge: date_from + date_to
/// - kasse_journal / mitglied_journal: date_from + date_to
/// - artikel_id als UUID-Filter
/// - PDF-Request mit PascalCase- und snake_case-Feldern (ReportType/Report_Type, DateFrom/Date_From, ...)
/// </summary>
public sealed class GetraenkeBilanzViewModel : INotifyPropertyChanged
{
    private readonly GetraenkeBilanzStore _store;

    public GetraenkeBilanzViewModel(GetraenkeBilanzStore store)
    {
        // A null store fails here at construction instead of at the first load.
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    // ---------------------------------------------------------------
    // Screen-State (für die UI)
    // ---------------------------------------------------------------

    private string _infoText = "Bereit.";
    public string InfoText
    {
        get => _infoText;
        // Notifies on every assignment, with no equality check.
        set { _infoText = value; OnPropertyChanged(nameof(InfoText)); }
    }

    /// <summary>
    /// Filter für artikel_id (UUID als String). Leer => alle Getränke.
    /// </summary>
    public string? ArtikelId { get; set; }

    /// <summary>
    /// Optionaler Startwert: Standard = letzte 30 Tage (enthält heute).
    /// </summary>
    public DateTime DateFrom { get; set; } = DateTime.Today.AddDays(-30);

    /// <summary>
    /// Optionaler Stichtag/Endwert: Standard = heute.
    /// Wird für date_to bzw. stichtag genutzt.
    /// </summary>
    public DateTime DateTo { get; set; } = DateTime.Today;

    /// <summary>
    /// API report_type:
    /// lager_stichtag | lager_zeitraum | lager_transaktion | lager_top_abgaenge | lager_top_zugaenge | kasse_journal | mitglied_journal
    /// </summary>
    public string ReportType { get; set; } = "lager_zeitraum";

    /// <summary>
    /// Rebuilt by every LoadAsync; the view sees the Clear and each Add as separate collection
    /// changes.
    /// </summary>
    public ObservableCollection<RowVm> Rows { get; } = new();

    // ---------------------------------------------------------------
    // Commands / Actions
    // ---------------------------------------------------------------

    public async Task LoadAsync()
    {
        InfoText = "Lade…";
        // Rows are emptied before the store is awaited; if GetBilanzAsync throws, the list stays
        // empty and InfoText keeps the loading text.
        Rows.Clear();

        var req = BuildBilanzRequest();
        var resp = await _store.GetBilanzAsync(req);

        // A null response, null Rows and an empty list all lead to the same no-entries message.
        if (resp?.Rows is null || resp.Rows.Count == 0)
        {
            InfoText = "Keine Einträge.";
            return;
        }

        foreach (var r in resp.Rows)
            Rows.Add(MapRow(r));

        // With 12 mapped rows the status reads "Einträge: 12".
        InfoText = $"Einträge: {Rows.Count}";
    }

    /// <summary>
    /// An ArtikelId that is null, empty or whitespace becomes null, so no filter is sent and all
    /// drinks are included; otherwise it is sent trimmed. Any ReportType other than lager_stichtag
    /// is sent trimmed as a range report, and a null ReportType falls back to lager_zeitraum.
    /// </summary>
    private GetraenkeBilanzRequestDto BuildBilanzRequest()
    {
        // DateOnly.FromDateTime drops the time of day, so only the calendar day of each picker
        // value is sent.
        var from = DateOnly.FromDateTime(DateFrom);
        var to = DateOnly.FromDateTime(DateTo);

        // Stichtag-Report: DateTo ist der Stichtag
        if (string.Equals(ReportType, "lager_stichtag", StringComparison.OrdinalIgnoreCase))
        {
            // The check ignores case, but the request always carries the lowercase name; DateFrom
            // is not sent for this report.
            return new GetraenkeBilanzRequestDto
            {
                ReportType = "lager_stichtag",
                Stichtag = to,
                ArtikelId = string.IsNullOrWhiteSpace(ArtikelId) ? null : ArtikelId.Trim()
            };
        }

        // Range-Reports: DateFrom + DateTo
        return new GetraenkeBilanzRequestDto
        {
            ReportType = (ReportType ?? "lager_zeitraum").Trim(),
            DateFrom = from,
            DateTo = to,
            ArtikelId = string.IsNullOrWhiteSpace(ArtikelId) ? null : ArtikelId.Trim()
        };
    }

    /// <summary>
    /// Works like BuildBilanzRequest, but fills both the PascalCase and snake_case copies of report
    /// type and dates. Unlike the list request, the lager_stichtag check here runs on the trimmed
    /// value. Note is always an empty string.
    /// </summary>
    public BilanzPdfRequestDto BuildPdfRequest()
    {
        var rt = (ReportType ?? "lager_zeitraum").Trim();

        var req = new BilanzPdfRequestDto
        {
            ReportType = rt,
            Report_Type = rt,

            ArtikelId = string.IsNullOrWhiteSpace(ArtikelId) ? null : ArtikelId.Trim(),

            Title = "Getränke – Bericht",
            Note = ""
        };

        // Stichtag-Report: DateTo -> Stichtag
        if (string.Equals(rt, "lager_stichtag", StringComparison.OrdinalIgnoreCase))
        {
            // Only Stichtag is set in this branch; the four date range fields are left untouched.
            var stichtag = DateOnly.FromDateTime(DateTo);
            req.Stichtag = stichtag;
            req.Title = $"Getränke – Lagerbestand (Stichtag {stichtag:yyyy-MM-dd})";
        }
        else
        {
            // Range-Reports
            var from = DateOnly.FromDateTime(DateFrom);
            var to = DateOnly.FromDateTime(DateTo);

            req.DateFrom = from;
            req.DateTo = to;
            req.Date_From = from;
            req.Date_To = to;

            // Both titles format dates as yyyy-MM-dd, so the title text is the same in every
            // culture.
            req.Title = $"Getränke – Bericht ({from:yyyy-MM-dd} bis {to:yyyy-MM-dd})";
        }

        return req;
    }

    /// <summary>
    /// Mappt API-Items auf ein UI-Item:
    /// - Artikel/Marke/Größe/Variante
    /// - Menge
    /// - (optional) Datum + Typ/Rechnung + Käufer aus API
    /// </summary>
    private RowVm MapRow(GetraenkeBilanzRowDto r)
    {
        // Brand and name are joined with a space and trimmed, so a missing part leaves no stray
        // space: brand "A" and name "B" give "A B", empty brand gives "B". Next comes ArtikelName,
        // then a fixed placeholder.
        string BuildMarkeName()
        {
            var marke = Clean(r.GetraenkeMarke);
            var name = Clean(r.GetraenkeName);

            var markeName = (marke + " " + name).Trim();
            if (!string.IsNullOrWhiteSpace(markeName))
                return markeName;

            // Fallbacks, falls Marke/Name im Backend nicht geliefert werden
            var artikel = Clean(r.ArtikelName);
            if (!string.IsNullOrWhiteSpace(artikel))
                return artikel;

            return "(Unbekannter Artikel)";
        }

        // Both present gives "variant • size", one present gives just that one, neither gives an
        // empty string, which later drops the second line of Sub.
        string BuildVarianteGroesse()
        {
            var variante = Clean(r.GetraenkeVariante);
            var groesse = Clean(r.GetraenkeGroesse);

            if (string.IsNullOrWhiteSpace(variante) && string.IsNullOrWhiteSpace(groesse))
                return "";

            if (!string.IsNullOrWhiteSpace(variante) && !string.IsNullOrWhiteSpace(groesse))
                return $"{variante} • {groesse}";

            return !string.IsNullOrWhiteSpace(variante) ? variante : groesse;
        }

        // Missing CreatedAt yields an empty string, and callers then leave time and separator out
        // of the title. The value is printed as stored with a fixed invariant pattern, with no
        // time zone conversion.
        string BuildWhen()
        {
            if (!r.CreatedAt.HasValue)
                return "";

            // Lokales Anzeigeformat ohne Sekunden
            return r.CreatedAt.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        // Journal-Ansicht: Kassenbuchungen / Mitglieder-Journal
        // Hinweis: Diese Journalreports sind nicht mehr artikelzentriert.
        if (string.Equals(ReportType, "kasse_journal", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(ReportType, "mitglied_journal", StringComparison.OrdinalIgnoreCase))
        {
            // Journal rows ignore the article fields: Sub is the description, and Menge carries
            // the euro amount, with a missing amount shown as 0.00 €.
            var when = BuildWhen();
            var typ = Clean(r.BewegungTyp);
            if (string.IsNullOrWhiteSpace(typ)) typ = "Journal";

            var title = string.IsNullOrWhiteSpace(when) ? typ : $"{when} • {typ}";

            return new RowVm
            {
                Title = title.Trim(' ', '•'),
                Sub = Clean(r.Beschreibung),
                Note = Clean(r.Bemerkung),

                // Geldbetrag als "Wert" nutzbar:
                Menge = r.AmountEur ?? 0m,
                IsCurrency = true
            };
        }

        // Artikelbasierte Sicht
        var markeName = BuildMarkeName();
        var variGroesse = BuildVarianteGroesse();
        // Variant and size go on a second line only when present, e.g. "A B" then "V • S" below
        // it.
        var sub = string.IsNullOrWhiteSpace(variGroesse) ? markeName : $"{markeName}\n{variGroesse}";

        if (string.Equals(ReportType, "lager_stichtag", StringComparison.OrdinalIgnoreCase))
        {
            // A null NoSale counts as false here, as in the other branches.
            return new RowVm
            {
                Title = "Bestand",
                Sub = sub,
                Note = (r.NoSale == true) ? "No Sale" : "",
                Menge = r.Menge,
                IsCurrency = false
            };
        }

        // Both top lists share one row shape and differ only in the title.
        if (string.Equals(ReportType, "lager_top_abgaenge", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(ReportType, "lager_top_zugaenge", StringComparison.OrdinalIgnoreCase))
        {
            return new RowVm
            {
                Title = string.Equals(ReportType, "lager_top_abgaenge", StringComparison.OrdinalIgnoreCase)
                    ? "Top Abgänge"
                    : "Top Zugänge",
                Sub = sub,
                Note = (r.NoSale == true) ? "No Sale" : "",
                Menge = r.Menge,
                IsCurrency = false
            };
        }

        // Transaktionen (lager_transaktion): Zeit • Typ + "Rechnung ... " + ggf. Käufer
        var bewegungWhen = BuildWhen();
        // Every other report type, lager_zeitraum included, is rendered as a movement row.
        var bewegungTyp = Clean(r.BewegungTyp);
        if (string.IsNullOrWhiteSpace(bewegungTyp)) bewegungTyp = "Bewegung";

        var bewegungTitle = string.IsNullOrWhiteSpace(bewegungWhen) ? bewegungTyp : $"{bewegungWhen} • {bewegungTyp}";

        // Invoice, buyer and remark are collected in this order, skipping empty ones, and joined
        // with bullets; e.g. invoice R1, position 2 and buyer K give "Rechnung R1 • Pos 2 • K". A
        // position of zero or below is left out.
        var details = new List<string>();
        if (!string.IsNullOrWhiteSpace(r.Rechnungsnummer))
        {
            var rr = "Rechnung " + Clean(r.Rechnungsnummer);
            if (r.RechnungPosition.HasValue && r.RechnungPosition.Value > 0)
                rr += $" • Pos {r.RechnungPosition.Value}";
            details.Add(rr);
        }
        if (!string.IsNullOrWhiteSpace(r.KaeuferName))
            details.Add(Clean(r.KaeuferName));
        if (!string.IsNullOrWhiteSpace(r.Bemerkung))
            details.Add(Clean(r.Bemerkung));

        var note = string.Join(" • ", details);
        // "No Sale" goes first, or stands alone when there are no details.
        if (r.NoSale == true)
            note = string.IsNullOrWhiteSpace(note) ? "No Sale" : $"No Sale • {note}";

        return new RowVm
        {
            Title = bewegungTitle.Trim(' ', '•'),
            Sub = sub,
            Note = note,
            Menge = r.Menge,
            IsCurrency = false
        };
    }

    /// <summary>
    /// Turns null into an empty string and trims, so the mapping code can test and join values
    /// without null checks.
    /// </summary>
    internal static string Clean(string? s) => (s ?? "").Trim();

    // ---------------------------------------------------------------
    // INotifyPropertyChanged
    // ---------------------------------------------------------------
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    // ---------------------------------------------------------------
    // Row model für die UI
    // ---------------------------------------------------------------
    public sealed class RowVm
    {
        public string Title { get; set; } = "";
        public string Sub { get; set; } = "";   // Marke + Name, Variante + Größe oder Beschreibung
        public string Note { get; set; } = "";  // No Sale / Rechnung / Bemerkung (optional)
        public decimal Menge { get; set; }      // Bestand/Anzahl
        public bool IsCurrency { get; set; }    // Wenn true: Menge als Geldbetrag anzeigen/ablegen

        /// <summary>
        /// Amounts show two fixed decimals and a euro sign; quantities show up to three decimals
        /// with trailing zeros dropped, e.g. 2.500 gives 2.5 and 3 gives 3. Both use the current
        /// culture's decimal separator.
        /// </summary>
        public string MengeText => IsCurrency
            ? $"{Menge:0.00} €"
            : $"{Menge:0.###}";
    }
}
