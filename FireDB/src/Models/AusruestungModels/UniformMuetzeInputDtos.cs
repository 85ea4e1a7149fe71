/*
 * Create and update bodies shared by every Ausgeh-Uniform garment type.
 */
using System;

namespace FireDB.Models.AusruestungModels;

/// <summary>
/// uniformkleidung_typ and barcode default to empty strings; menge is a plain int, so it is sent as
/// 0 if unset.
/// </summary>
public class AusgehUniformCreateBase
{
    public string uniformkleidung_typ { get; set; } = "";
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
/// Leaves out uniformkleidung_typ; aktiv and menge are nullable, so an update can omit them rather
/// than send false or 0.
/// </summary>
public class AusgehUniformUpdateBase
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
