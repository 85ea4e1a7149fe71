/*
 * Defines the JSON shapes of a Getraenke order: create types that nest lines under positionen, a
 * one-field Bestellnummer preview, a list row, and a full read model. PascalCase properties map to
 * snake_case keys through attributes. The read types add server-side fields that the create types
 * lack, such as pos_id, status, docx and pdf paths, error text and creation time.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models;

/// <summary>
/// One order line: the article id may be null, the brand, name, variant and size texts default to
/// empty strings, and Menge defaults to 0.
/// </summary>
public sealed class GetraenkeBestellungPositionCreateDto
{
    [JsonPropertyName("getraenke_artikel_id")]
    public string? GetraenkeArtikelId { get; set; }

    [JsonPropertyName("getraenke_marke")]
    public string GetraenkeMarke { get; set; } = "";

    [JsonPropertyName("getraenke_name")]
    public string GetraenkeName { get; set; } = "";

    [JsonPropertyName("getraenke_variante")]
    public string GetraenkeVariante { get; set; } = "";

    [JsonPropertyName("getraenke_groesse")]
    public string GetraenkeGroesse { get; set; } = "";

    [JsonPropertyName("menge")]
    public int Menge { get; set; }
}

/// <summary>
/// BestellerId is optional, and Positionen starts as an empty list, so lines can be added without a
/// null check.
/// </summary>
public sealed class GetraenkeBestellungCreateDto
{
    [JsonPropertyName("besteller_id")]
    public string? BestellerId { get; set; }

    [JsonPropertyName("besteller_name")]
    public string BestellerName { get; set; } = "";

    [JsonPropertyName("bestell_datum")]
    public DateTime BestellDatum { get; set; }

    [JsonPropertyName("positionen")]
    public List<GetraenkeBestellungPositionCreateDto> Positionen { get; set; } = new();
}

public sealed class GetraenkeBestellnummerPreviewDto
{
    [JsonPropertyName("bestellnummer")]
    public string Bestellnummer { get; set; } = "";
}

/// <summary>
/// A list row holding id, date and orderer name; here Bestellnummer is nullable, unlike in the
/// preview type.
/// </summary>
public sealed class GetraenkeBestellungListItemDto
{
    [JsonPropertyName("bestellung_id")]
    public string BestellungId { get; set; } = "";

    [JsonPropertyName("bestell_datum")]
    public DateTime BestellDatum { get; set; }

    [JsonPropertyName("besteller_name")]
    public string BestellerName { get; set; } = "";

    [JsonPropertyName("bestellnummer")]
    public string? Bestellnummer { get; set; }
}

public sealed class GetraenkeBestellungPositionReadDto
{
    /// <summary>
    /// PosId is a long, while the order and article ids are strings.
    /// </summary>
    [JsonPropertyName("pos_id")]
    public long PosId { get; set; }

    [JsonPropertyName("getraenke_artikel_id")]
    public string? GetraenkeArtikelId { get; set; }

    [JsonPropertyName("getraenke_marke")]
    public string GetraenkeMarke { get; set; } = "";

    [JsonPropertyName("getraenke_name")]
    public string GetraenkeName { get; set; } = "";

    [JsonPropertyName("getraenke_variante")]
    public string GetraenkeVariante { get; set; } = "";

    [JsonPropertyName("getraenke_groesse")]
    public string GetraenkeGroesse { get; set; } = "";

    [JsonPropertyName("menge")]
    public int Menge { get; set; }
}

/// <summary>
/// Status defaults to an empty string, and CreatedAt and the path and error fields are nullable, so
/// absent keys leave them empty or null.
/// </summary>
public sealed class GetraenkeBestellungReadDto
{
    [JsonPropertyName("bestellung_id")]
    public string BestellungId { get; set; } = "";

    [JsonPropertyName("bestellnummer")]
    public string? Bestellnummer { get; set; }

    [JsonPropertyName("besteller_id")]
    public string? BestellerId { get; set; }

    [JsonPropertyName("besteller_name")]
    public string BestellerName { get; set; } = "";

    [JsonPropertyName("bestell_datum")]
    public DateTime BestellDatum { get; set; }
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";
    [JsonPropertyName("docx_path")]
    public string? DocxPath { get; set; }

    [JsonPropertyName("pdf_path")]
    public string? PdfPath { get; set; }

    [JsonPropertyName("error_message")]
    public string? ErrorMessage { get; set; }

    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; set; }

    [JsonPropertyName("positionen")]
    public List<GetraenkeBestellungPositionReadDto> Positionen { get; set; } = new();
}
