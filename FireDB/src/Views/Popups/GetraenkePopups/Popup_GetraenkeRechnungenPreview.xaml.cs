/*
 * Shows a read-only preview of one drink invoice in a popup that serves as its own binding
 * context. The constructor stores the detail DTO, and the header properties read from it directly
 * or from its snapshot dictionary, falling back to placeholder texts when values are missing.
 * Positions are wrapped in PosVm objects ordered by position number. Each PosVm builds an article
 * label from its own snapshot and a line total from quantity times purchase price in cents.
 * Amounts are shown as euro currency in German culture.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using Microsoft.Maui.Graphics;
using FireDB.Models.GetraenkeModels;

namespace FireDB.Views.Popups.GetraenkePopups
{
    public partial class Popup_GetraenkeRechnungenPreview : CommunityToolkit.Maui.Views.Popup
    {
        private readonly GetraenkeRechnungDetailDto _dto;

        public string HeaderTyp => _dto.rechnung_typ ?? "";
        public string HeaderNummer => _dto.rechnungsnummer ?? "";
        public string HeaderDatum => _dto.rechnungsdatum.ToString("dd.MM.yyyy");

        public string HeaderLieferant => GetSnapString("lieferant_display") ?? "(Lieferant gelöscht)";
        /// <summary>
        /// The snapshot value takes priority over the DTO's own order number, and "(keine)" appears
        /// only when both are null.
        /// </summary>
        public string HeaderBestellung => GetSnapString("bestellnummer") ?? _dto.bestellnummer ?? "(keine)";

        public string HeaderBetrag => FormatEuro(_dto.rechnungsbetrag_cent);

        /// <summary>
        /// An invoice counts as booked once it has a non-blank journal id, and this decides both
        /// the badge text and its colour.
        /// </summary>
        public bool IsGebucht => !string.IsNullOrWhiteSpace(_dto.journal_id);
        public string BadgeText => IsGebucht ? "GEBUCHT" : "OFFEN";
        public Color BadgeColor => IsGebucht ? Color.FromArgb("#2E7D32") : Color.FromArgb("#EF6C00");

        public ObservableCollection<PosVm> Positionen { get; } = new();

        public Popup_GetraenkeRechnungenPreview(GetraenkeRechnungDetailDto dto)
        {
            InitializeComponent();
            _dto = dto ?? throw new ArgumentNullException(nameof(dto));

            // XAML bindings resolve against this popup's own properties.
            BindingContext = this;

            // A null position list produces an empty table instead of an exception.
            foreach (var p in (dto.positionen ?? new List<GetraenkeRechnungPositionDto>()).OrderBy(x => x.pos_nr))
                Positionen.Add(new PosVm(p));
        }

        private string? GetSnapString(string key)
        {
            var dict = _dto.snapshot_json;
            if (dict == null) return null;
            if (!dict.TryGetValue(key, out var val)) return null;
            // Non-string values such as numbers come back as their raw JSON text through ToString.
            if (val.ValueKind == JsonValueKind.String) return val.GetString();
            return val.ToString();
        }

        /// <summary>
        /// Closing is queued through the popup's dispatcher rather than awaited directly in the
        /// handler.
        /// </summary>
        private void Close_Clicked(object sender, EventArgs e) => Dispatcher.Dispatch(async () => await CloseAsync());

        /// <summary>
        /// Example: 1250 cents becomes 12.5, formatted as "12,50 €".
        /// </summary>
        private static string FormatEuro(int cent)
            => (cent / 100d).ToString("C", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));

        // ---------- Position VM ----------
        public sealed class PosVm
        {
            private readonly GetraenkeRechnungPositionDto _p;

            public string PosNr => _p.pos_nr.ToString();

            public string ArtikelText
            {
                get
                {
                    var s = _p.artikel_snapshot;
                    if (s != null)
                    {
                        string marke = JsonGetString(s, "marke");
                        string name = JsonGetString(s, "name");
                        string variante = JsonGetString(s, "variante");
                        string groesse = JsonGetString(s, "groesse");

                        // Trim drops the joining space when one part is empty, so an empty marke
                        // with name "Cola" gives "Cola".
                        var title = (marke + " " + name).Trim();
                        var rest = (variante + " " + groesse).Trim();

                        // Without a brand or a name, variant and size alone are not shown, and the
                        // placeholder is returned instead.
                        if (!string.IsNullOrWhiteSpace(title))
                            return (title + (string.IsNullOrWhiteSpace(rest) ? "" : " • " + rest)).Trim();
                    }

                    return "(Artikel nicht mehr vorhanden)";
                }
            }

            public string MengeText => _p.menge.ToString();
            /// <summary>
            /// Example: menge 3 with ek_preis_cent 89 gives 267 cents, shown as "2,67 €".
            /// </summary>
            public string SummeText => FormatEuro(_p.menge * _p.ek_preis_cent);

            public PosVm(GetraenkeRechnungPositionDto p) { _p = p; }

            /// <summary>
            /// Missing keys become empty strings, so the concatenations in ArtikelText never see
            /// null.
            /// </summary>
            private static string JsonGetString(Dictionary<string, JsonElement> dict, string key)
            {
                if (!dict.TryGetValue(key, out var v)) return "";
                if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
                if (v.ValueKind == JsonValueKind.Number) return v.ToString();
                if (v.ValueKind == JsonValueKind.True) return "true";
                if (v.ValueKind == JsonValueKind.False) return "false";
                return v.ToString() ?? "";
            }

            private static string FormatEuro(int cent)
                => (cent / 100d).ToString("C", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
        }
    }
}
