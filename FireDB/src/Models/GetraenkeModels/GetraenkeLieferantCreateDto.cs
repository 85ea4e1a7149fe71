/*
 * Create body for a Getraenke supplier; name and ort default to empty strings, while street, PLZ,
 * phone and email stay null unless set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Models.GetraenkeModels;

// ✅ Create (WRITE) – id muss optional bleiben
public class GetraenkeLieferantCreateDto
{
    // ❗ KEIN getraenke_lieferid !

    public string getraenke_lieferstrasse { get; set; }
    public string getraenke_lieferplz { get; set; }
    public string getraenke_liefername { get; set; } = "";
    public string getraenke_lieferort { get; set; } = "";
    public string getraenke_liefertelefon { get; set; }
    public string getraenke_lieferemail { get; set; }
}
