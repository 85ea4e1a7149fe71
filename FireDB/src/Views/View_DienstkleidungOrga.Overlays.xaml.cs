/*
 * Button handlers for the edit and assignment overlays of this view, plus static lookup data:
 * three type lists and three case-insensitive maps from item names to lowercase keys. Small
 * helpers read or write a Label's text while tolerating a null label, and KatalogRow carries one
 * catalog entry's id and display fields.
 */
using System.Text.Json;
using FireDB.Services;

namespace FireDB.Views;

public partial class View_DienstkleidungOrga : ContentView
{
    private void BtnCloseEditX_Clicked(object? s, EventArgs e)
    {
        CloseEditOverlay();
    }

    private void BtnCloseAssignX_Clicked(object sender, EventArgs e)
    {
        OverlayAssign.IsVisible = false;
    }

    private void BtnAssignClose_Clicked(object sender, EventArgs e)
    {
        OverlayAssign.IsVisible = false;
    }

    private void CvAssignMitglieder_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    private void SbAssignSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
    }

    private void BtnBarcodeSwitch_Clicked(object sender, EventArgs e)
    {
        // Navigation goes through _mainPage, handing the new view the same page and hub instead of
        // closing an overlay here.
        _mainPage.PushView(new View_AusruestungZuweisung(_mainPage, _hub));
    }

    /// <summary>
    /// Each list starts with "---", followed by entries of the form Prefix-Name; the Name part is
    /// what the maps below are keyed by.
    /// </summary>
    private static readonly string[] DIENST_TYPES = new[] { "---", "Dienst-Mütze", "Dienst-Dienstgrad", "Dienst-Jacke", "Dienst-Hemd", "Dienst-Handschuhe", "Dienst-Hose", "Dienst-Schuhe" };
    private static readonly string[] UNIFORM_TYPES = new[] { "---", "Uniform-Mütze", "Uniform-Jacke", "Uniform-Hemd", "Uniform-Hose", "Uniform-Schuhe" };
    private static readonly string[] AUSRUeSTUNG_TYPES = new[] { "---", "Ausrüstung-Gürtel", "Ausrüstung-Krawatte", "Ausrüstung-Abzeichen" };

    /// <summary>
    /// Keys are matched ignoring case; values spell umlauts as ue, e.g. "Mütze" maps to "muetze".
    /// </summary>
    private static readonly Dictionary<string, string> MapUniform = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Mütze"] = "muetze",
        ["Jacke"] = "jacke",
        ["Hemd"] = "hemd",
        ["Hose"] = "hose",
        ["Schuhe"] = "schuhe",
    };

    private static readonly Dictionary<string, string> MapAusruestung = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Gürtel"] = "guertel",
        ["Krawatte"] = "krawatte",
        ["Abzeichen"] = "abzeichen",
    };

    private static readonly Dictionary<string, string> MapDienst = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Mütze"] = "muetze",
        ["Dienstgrad"] = "dienstgrad",
        ["Jacke"] = "jacke",
        ["Hemd"] = "hemd",
        ["Handschuhe"] = "handschuhe",
        ["Hose"] = "hose",
        ["Schuhe"] = "schuhe",
    };

    private static (string Text, bool Ok) ReadLabelText(Label? a) { 
      Label? c = a;  
      // A null label yields (null, false), so callers can tell a missing label apart from one
      // whose text is empty.
      return c == null ? 
        (default, default) : 
        (c.Text, Ok: true);
    }

    private static void SetLabelText(Label? a, string b)
    { 
      Label? c = a; 
      // A null label is skipped silently rather than throwing.
      if (c == null) 
            return;
      c.Text = b;
    }

    private static object LabelAsObject(Label? a)
    {
      return a; 
    }


    /// <summary>Zeile für den linken Katalog (KatalogID + Darstellung).</summary>
    public sealed class KatalogRow
    {
        public int KatalogId { get; set; }
        public string Hersteller { get; set; }
        public string Modell { get; set; }
        public string Typ { get; set; }

        /// <summary>
        /// Arguments are stored as given, including nulls.
        /// </summary>
        public KatalogRow(int id, string h, string m, string t)
        {
            KatalogId = id;
            Hersteller = h;
            Modell = m;
            Typ = t;
        }
    }
}
