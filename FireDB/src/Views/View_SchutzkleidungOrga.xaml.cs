/*
 * Turns a protective-clothing read record into a BestandRow for display, with a readable type
 * name, a model text and a pool flag.
 */
using FELIS.Module;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Models.SchutzkleidungModels;
using FireDB.Views.Popups;

using Microsoft.Maui.Controls.Xaml;


using System;
using System.Linq;
using System.Text.Json;


namespace FireDB.Views;

public partial class View_SchutzkleidungOrga : ContentView
{
    /// <summary>
    /// Each string field falls back to an empty string, so a missing value yields "" rather than
    /// null.
    /// </summary>
    private static BestandRow MapRow(SchutzkleidungReadBase x)
    {
        // Klartext-Typ
        var typ = Convert.ToString(x?.kleidung_typ ?? x?.typ) ?? string.Empty;
        // A type with no display entry is shown as its raw API value.
        var typDisplay = ApiToDisplay.TryGetValue(typ, out var d) ? d : typ;

        // Modell, ersatzweise Hersteller + Modell
        var modellDisplay = Convert.ToString(x?.modell) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(modellDisplay))
        {
            var hersteller = Convert.ToString(x?.hersteller) ?? string.Empty;
            var modell = Convert.ToString(x?.modell) ?? string.Empty;
            // Blank parts are dropped before joining, so no leading or doubled spaces appear.
            modellDisplay = string.Join(" ", new[] { hersteller, modell }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        // Owner-Policy: Default = "pool", falls Feld noch leer
        var zugewiesenZu = x?.zugewiesen_zu;
        // An empty or whitespace owner, or "pool" in any casing, marks the item as pool stock.
        var pool = string.IsNullOrWhiteSpace(zugewiesenZu) || zugewiesenZu.Equals("pool", StringComparison.OrdinalIgnoreCase);

        // ApiTyp keeps the raw key alongside the display Typ.
        return new BestandRow
        {
            SchutzId = Convert.ToString(x?.schutz_id) ?? string.Empty,
            ApiTyp = typ,                                              
            Barcode = Convert.ToString(x?.barcode) ?? string.Empty,
            Typ = typDisplay,                                         
            Modell = modellDisplay,                                    
            Groesse = x.groesse ?? string.Empty,                      
            Pool = pool,                                              
        };
    }
}
