/*
 * Create and update bodies shared by every Dienst garment type.
 */
using System;

namespace FireDB.Models.AusruestungModels;

/// <summary>
/// dienstkleidung_typ and barcode default to empty strings; menge is a plain int, so an unset
/// quantity is sent as 0.
/// </summary>
public class DienstCreateBase
{
    public string dienstkleidung_typ { get; set; } = "";
    public string barcode { get; set; } = "";
    public string hersteller { get; set; }
    public string modell { get; set; }
    public string typ { get; set; }
    public string groesse { get; set; }
    public int? beschaffungsjahr { get; set; }
    public DateTime? letzte_reinigung { get; set; }
    public string dienstgrad { get; set; }
    public int menge { get; set; }
}

/// <summary>
/// Has no dienstkleidung_typ, and aktiv and menge are nullable, so an update can leave them null
/// instead of sending false or 0.
/// </summary>
public class DienstUpdateBase
{
    public string barcode { get; set; }
    public string hersteller { get; set; }
    public string modell { get; set; }
    public string typ { get; set; }
    public string groesse { get; set; }
    public int? beschaffungsjahr { get; set; }
    public DateTime? letzte_reinigung { get; set; }
    public string dienstgrad { get; set; }
    public bool? aktiv { get; set; }
    public int? menge { get; set; }
}
