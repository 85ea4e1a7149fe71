/*
 * Shows a read-only preview of one drink order. The constructor copies the order's header fields
 * from the read DTO into get-only properties and turns blank text into empty strings. It wraps
 * each order position in a PosVm, which builds its display lines once, and then makes the popup
 * its own binding source. The close button dismisses the popup.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Models;
using System.Collections.ObjectModel;
using System.Linq;

namespace FireDB.Views.Popups.GetraenkePopups;

public partial class Popup_GetraenkeBestellungenPreview : Popup
{
    public string Bestellnummer { get; }
    public string BestellerName { get; }
    public string Status { get; }
    public string BestellDatumText { get; }
    public string PdfPath { get; }
    public string? ErrorMessage { get; }

    public ObservableCollection<PosVm> Positionen { get; } = new();

    public Popup_GetraenkeBestellungenPreview(GetraenkeBestellungReadDto dto)
    {
        InitializeComponent();

        // A blank order number falls back to BestellungId, so the header is never left blank while
        // an ID exists.
        Bestellnummer = string.IsNullOrWhiteSpace(dto.Bestellnummer) ? dto.BestellungId : dto.Bestellnummer;
        BestellerName = (dto.BestellerName ?? "").Trim();
        Status = (dto.Status ?? "").Trim();
        BestellDatumText = dto.BestellDatum.ToString("dd.MM.yyyy");
        PdfPath = dto.PdfPath;
        ErrorMessage = dto.ErrorMessage;

        // A null position list gives an empty Positionen instead of an exception.
        foreach (var p in dto.Positionen ?? Enumerable.Empty<GetraenkeBestellungPositionReadDto>())
            Positionen.Add(new PosVm(p));

        // This is set last because the properties raise no change notifications, so bindings must
        // first read the values once they are filled.
        BindingContext = this;
    }

    private void Close_Clicked(object sender, System.EventArgs e)
    {
        // CloseAsync is queued on the dispatcher instead of being awaited inside the event
        // handler.
        Dispatcher.Dispatch(async () => await CloseAsync());
    }

    public sealed class PosVm
    {
        public int Menge { get; }
        public string MengeText => $"x{Menge}";

        public string Marke { get; }
        public string Name { get; }
        public string Variante { get; }
        public string Groesse { get; }
        public string ArtikelId { get; }

        public string Line1 { get; }
        public string Line2 { get; }
        /// <summary>
        /// "ABCDEFGHIJ" becomes "ABCDEFGH…", while a blank ID gives "".
        /// </summary>
        public string ArtikelIdShort
        {
            get
            {
                if (string.IsNullOrWhiteSpace(ArtikelId))
                    return "";
                return ArtikelId.Length <= 8 ? ArtikelId : ArtikelId.Substring(0, 8) + "…";
            }
        }

        public PosVm(GetraenkeBestellungPositionReadDto dto)
        {
            Menge = dto.Menge;

            Marke = (dto.GetraenkeMarke ?? "").Trim();
            Name = (dto.GetraenkeName ?? "").Trim();
            Variante = (dto.GetraenkeVariante ?? "").Trim();
            Groesse = (dto.GetraenkeGroesse ?? "").Trim();
            ArtikelId = string.IsNullOrWhiteSpace(dto.GetraenkeArtikelId) ? null : dto.GetraenkeArtikelId.Trim();

            // With Marke "Cola" and an empty Name, this gives "Cola". If both are blank, the
            // placeholder text is used.
            Line1 = string.Join(" ", new[] { Marke, Name }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
            if (string.IsNullOrWhiteSpace(Line1))
                Line1 = "(ohne Bezeichnung)";

            // Line2 may stay empty, because it has no placeholder.
            Line2 = string.Join(" • ", new[] { Variante, Groesse }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
        }
    }
}
