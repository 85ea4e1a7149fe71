/*
 * Shared read shape for Ausgeh-Uniform items, adding a list label and an assignment text to the
 * stored fields. The label is barcode, typ and an optional size: barcode U1, typ Jacke and groesse
 * 52 give "U1 – Jacke (52)", and a blank typ gives just the barcode.
 */
using System;

namespace FireDB.Models.AusruestungModels;

public abstract class AusgehUniformReadBase
{
    public string uniform_id { get; set; } = "";
    public string uniformkleidung_typ { get; set; } = "";
    public string typ { get; set; }
    public string barcode { get; set; } = "";
    public string hersteller { get; set; }
    public string modell { get; set; }
    public string groesse { get; set; }
    public int? beschaffungsjahr { get; set; }
    public DateTime? letzte_reinigung { get; set; }
    public string dienstgrad { get; set; }
    public int menge { get; set; }
    /// <summary>
    /// aktiv defaults to true when a payload omits it; pool has no initializer, so it defaults to
    /// false.
    /// </summary>
    public bool aktiv { get; set; } = true;
    public bool pool { get; set; }
    /// <summary>
    /// Anzeigetext für Textliste (Barcode + Typ/Größe).
    /// </summary>
    public string DisplayText =>
        !string.IsNullOrWhiteSpace(typ)
            ? $"{barcode} – {typ}{(string.IsNullOrWhiteSpace(groesse) ? "" : $" ({groesse})")}"
            : barcode;

    /// <summary>
    /// Zugewiesen an (falls Backend später JOIN liefert). Ohne JOIN: immer Pool.
    /// </summary>
    public string? zugewiesen_zu { get; set; }

    public string? mitglied_id { get; set; }
    public string? mitgliedvorname { get; set; }
    public string? mitgliednachname { get; set; }

    /// <summary>
    /// Returns the fixed text "Pool" in every case and reads none of zugewiesen_zu, pool or the
    /// member fields.
    /// </summary>
    public string ZugewiesenAnText
    {
        get
        {
            return "Pool";
        }
    }
}
