using FireDB.Helpers;
using FireDB.KIAvatar;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public class MitgliedReadDtoEx
{
    public string MitgliedId { get; }
    public string Vorname { get; }
    public string Nachname { get; }
    public string Dienstgrad { get; }
    public string Abteilung { get; }

    /// <summary>
    /// Falls back to MitgliedId only when both name parts are null or whitespace. Trim removes the
    /// gap left when one part is empty, so Vorname "Anna" with no Nachname gives "Anna", not "Anna
    /// ".
    /// </summary>
    public string FullName =>
        string.IsNullOrWhiteSpace(Vorname) && string.IsNullOrWhiteSpace(Nachname)
            ? MitgliedId
            : $"{Vorname} {Nachname}".Trim();

    /// <summary>
    /// Copies the summary's values once, so these getter-only properties never change afterwards.
    /// </summary>
    public MitgliedReadDtoEx(FireDB.Models.QuavivelMemberSummaryDto m)
    {
        MitgliedId = m.MitgliedId;
        Vorname = m.Vorname;
        Nachname = m.Nachname;
        Dienstgrad = m.Dienstgrad;
        Abteilung = m.Abteilung;
    }
}

public class BestandRow
{
    public string SchutzId { get; set; } = string.Empty;
    public bool Pool { get; set; }
    public string ApiTyp { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    public string Typ { get; set; } = string.Empty;
    public string Modell { get; set; } = string.Empty;
    public string Groesse { get; set; } = string.Empty;
    /// <summary>
    /// Display text for the Pool flag: "Ja" when true, "Nein" otherwise.
    /// </summary>
    public string PoolText => Pool ? "Ja" : "Nein";
}

public partial class View_SchutzkleidungOrga : ContentView
{
}
