/*
 * Update body for a Getraenke supplier; unlike the create body, no field has an initializer, so
 * name and ort also stay null unless set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Models.GetraenkeModels;

// ✅ Update (WRITE)
public class GetraenkeLieferantUpdateDto
{
    // ❗ KEIN getraenke_lieferid !
    public string getraenke_liefername { get; set; }

    public string getraenke_lieferstrasse { get; set; }
    public string getraenke_lieferplz { get; set; }
    public string getraenke_lieferort { get; set; }
    public string getraenke_liefertelefon { get; set; }
    public string getraenke_lieferemail { get; set; }
}
