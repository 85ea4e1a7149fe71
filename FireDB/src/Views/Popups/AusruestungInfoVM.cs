/*
 * Holds the display values for one equipment item, replacing blank text with placeholders when it
 * is built; only IsInWaesche can change afterwards.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Services;
using Microsoft.Maui.Layouts;

namespace FireDB.Views.Popups;

public sealed class AusruestungInfoVM
{
    public string Key { get; }
    public string TitleText { get; }
    public string Barcode { get; }
    public string Hersteller { get; }
    public string Modell { get; }
    public string Groesse { get; }
    public bool IsInWaesche { get; set; }

    public AusruestungInfoVM(string key, string title, string barcode, string hersteller, string modell, string groesse)
    {
        // Key is stored as given, while a blank title becomes "Ausrüstung" and the other blank
        // fields become "—", so the popup never shows an empty value.
        Key = key;
        TitleText = string.IsNullOrWhiteSpace(title) ? "Ausrüstung" : title;
        Barcode = string.IsNullOrWhiteSpace(barcode) ? "—" : barcode;
        Hersteller = string.IsNullOrWhiteSpace(hersteller) ? "—" : hersteller;
        Modell = string.IsNullOrWhiteSpace(modell) ? "—" : modell;
        Groesse = string.IsNullOrWhiteSpace(groesse) ? "—" : groesse;
    }
}
