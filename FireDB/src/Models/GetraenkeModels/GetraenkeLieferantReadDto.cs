/*
 * Supplier as read back, with a display property that builds a one-line label for pickers.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Models.GetraenkeModels;

public class GetraenkeLieferantReadDto
{
    public string getraenke_lieferid { get; set; } = "";
    public string getraenke_liefername { get; set; } = "";
    public string getraenke_lieferort { get; set; } = "";
    public string getraenke_lieferstrasse { get; set; }
    public string getraenke_lieferplz { get; set; }
    public string getraenke_liefertelefon { get; set; }
    public string getraenke_lieferemail { get; set; }
    // ✅ Fertig für Picker / Anzeige
    public string display
    {
        // Trims each part, treats null as empty and drops blank parts: PLZ and ort join with a
        // space, then name, street and PLZ-ort join with " • ". Name "A", a blank street, PLZ
        // "12345" and ort "X" give "A • 12345 X"; all blank gives an empty string.
        get
        {
            // Firma
            var firma = getraenke_liefername?.Trim() ?? "";

            // Straße
            var strasse = getraenke_lieferstrasse?.Trim() ?? "";

            // Ort (bevorzugt PLZ + Ort)
            var plz = getraenke_lieferplz?.Trim() ?? "";
            var ort = getraenke_lieferort?.Trim() ?? "";

            string plzOrt = string.Join(" ",
                new[] { plz, ort }.Where(x => !string.IsNullOrWhiteSpace(x))
            );

            // Zusammenbauen (nur nicht-leere Teile)
            var parts = new[] { firma, strasse, plzOrt }
                .Where(x => !string.IsNullOrWhiteSpace(x));

            return string.Join(" • ", parts);
        }
    }
}
