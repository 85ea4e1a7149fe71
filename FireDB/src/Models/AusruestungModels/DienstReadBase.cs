/*
 * Shared read shape for Dienst clothing items. It matches the Ausgeh-Uniform read base field for
 * field, but it is keyed by dienstkleidung_id and dienstkleidung_typ and has no display helpers.
 */
using System;

namespace FireDB.Models.AusruestungModels;

public abstract class DienstReadBase
{
    public string dienstkleidung_id { get; set; } = "";
    public string dienstkleidung_typ { get; set; } = "";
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
    /// Defaults to true when absent; pool has no initializer, so it defaults to false.
    /// </summary>
    public bool aktiv { get; set; } = true;
    public bool pool { get; set; }

    /// <summary>
    /// Zugewiesen an (falls Backend später JOIN liefert). Ohne JOIN: immer Pool.
    /// </summary>
    public string? zugewiesen_zu { get; set; }

    public string? mitglied_id { get; set; }
    public string? mitgliedvorname { get; set; }
    public string? mitgliednachname { get; set; }
}
