/*
 * Getraenke invoice bodies for create, list read and storno. The create body takes the gross
 * amount and the positions. The read shape adds mwst_betrag_cent, netto_betrag_cent, the journal
 * link and storno state, but has no positions. The storno body carries only a remark.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Models.GetraenkeModels;

public sealed class GetraenkeRechnungCreateDto
{
    public string rechnungsnummer { get; set; }
    /// <summary>
    /// Nullable here although the read shapes use plain DateTime, so a create may leave the date
    /// unset.
    /// </summary>
    public DateTime? rechnungsdatum { get; set; }

    public string bestellung_id { get; set; }
    public DateTime? bestell_datum { get; set; }
    public string bestellnummer { get; set; }

    public string getraenke_lieferid { get; set; }

    public int rechnungsbetrag_cent { get; set; }
    /// <summary>
    /// Defaults to "bar", and the rate to 1900, when the caller sets nothing.
    /// </summary>
    public string rechnung_typ { get; set; } = "bar";
    public int mwst_satz_bp { get; set; } = 1900;

    public List<GetraenkeRechnungPositionDto> positionen { get; set; } = new();
}

public sealed class GetraenkeRechnungReadDto
{
    public string rechnung_id { get; set; } = "";
    public string rechnungsnummer { get; set; }
    public DateTime rechnungsdatum { get; set; }
    public string bestellung_id { get; set; }
    public DateTime? bestell_datum { get; set; }
    public string bestellnummer { get; set; }
    public string getraenke_lieferid { get; set; }
    public int rechnungsbetrag_cent { get; set; }
    public int mwst_satz_bp { get; set; }
    public int mwst_betrag_cent { get; set; }
    public int netto_betrag_cent { get; set; }
    public DateTime created_at { get; set; }
    public string journal_id { get; set; }
    public string rechnung_typ { get; set; } = "";

    // Storno
    public bool? is_storniert { get; set; }
    /// <summary>
    /// is_storniert is bool?, so null stays distinct from an explicit false.
    /// </summary>
    public DateTime? storno_datum { get; set; }
    public string storno_bemerkung { get; set; }
    public string storno_von_rechnung_id { get; set; }
    public Dictionary<string, JsonElement> snapshot_json { get; set; }
}

public sealed class GetraenkeRechnungStornoDto
{
    public string bemerkung { get; set; }  // optional
}
