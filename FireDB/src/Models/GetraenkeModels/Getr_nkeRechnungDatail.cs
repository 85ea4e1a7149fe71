/*
 * Full detail of a Getraenke invoice as read back: header amounts in whole cents, the order link,
 * storno fields, line positions and raw JSON snapshots. GetraenkeRechnungPositionDto here is also
 * the position type that the invoice create body uses.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Models.GetraenkeModels;

public sealed class GetraenkeRechnungPositionDto
{
    public int pos_nr { get; set; }
    public string getraenke_artikel_id { get; set; }
    public int menge { get; set; }
    public int ek_preis_cent { get; set; }
    /// <summary>
    /// Keeps the item snapshot as raw JsonElement values, so any JSON shape survives without a
    /// fixed class.
    /// </summary>
    public Dictionary<string, JsonElement> artikel_snapshot { get; set; }
}

public sealed class GetraenkeRechnungDetailDto
{
    public string rechnung_id { get; set; } = "";
    public string rechnungsnummer { get; set; }
    public DateTime rechnungsdatum { get; set; }

    public string bestellung_id { get; set; }       // uuid
    public string bestellnummer { get; set; }       // text
    public DateTime? bestell_datum { get; set; }     // date

    public string getraenke_lieferid { get; set; }

    public int rechnungsbetrag_cent { get; set; }
    public int mwst_satz_bp { get; set; }
    public int mwst_betrag_cent { get; set; }
    public int netto_betrag_cent { get; set; }

    public DateTime created_at { get; set; }

    public string journal_id { get; set; } // uuid als string

    public string rechnung_typ { get; set; } = "";

    // --- STORNO-FELDER ---
    public bool? is_storniert { get; set; }
    public DateTime? storno_datum { get; set; }
    public string storno_bemerkung { get; set; }
    public string storno_von_rechnung_id { get; set; } // falls vorhanden

    /// <summary>
    /// Initialized empty, so a payload that omits positionen leaves an empty list, not null.
    /// </summary>
    public List<GetraenkeRechnungPositionDto> positionen { get; set; } = new();
    public Dictionary<string, JsonElement> snapshot_json { get; set; }
}
