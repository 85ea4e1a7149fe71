/*
 * Shapes the drinks report exchange: GetraenkeBilanzRequestDto asks for a report,
 * GetraenkeBilanzResponseDto returns its rows, and BilanzPdfRequestDto asks for the same report as
 * a PDF with a title and note. Which fields a row fills depends on the report type, so most row
 * fields are nullable.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models.GetraenkeModels;

/// <summary>
/// Report request: lager_stichtag sends stichtag, the range reports date_from and date_to.
/// </summary>
public sealed class GetraenkeBilanzRequestDto
{
    /// <summary>
    /// If no value is set, the request asks for the range report, which then needs DateFrom and
    /// DateTo.
    /// </summary>
    [JsonPropertyName("report_type")]
    public string ReportType { get; set; } = "lager_zeitraum";

    [JsonPropertyName("date_from")]
    public DateOnly? DateFrom { get; set; }

    [JsonPropertyName("date_to")]
    public DateOnly? DateTo { get; set; }

    [JsonPropertyName("stichtag")]
    public DateOnly? Stichtag { get; set; }

    [JsonPropertyName("artikel_id")]
    public string? ArtikelId { get; set; }
}

public sealed class GetraenkeBilanzResponseDto
{
    /// <summary>
    /// If the JSON has no rows property, this empty list stays, so callers can iterate without a
    /// null check.
    /// </summary>
    [JsonPropertyName("rows")]
    public List<GetraenkeBilanzRowDto> Rows { get; set; } = new();
}

/// <summary>
/// One report row: article based (stock, top lists, transactions) or a journal booking.
/// </summary>
public sealed class GetraenkeBilanzRowDto
{
    [JsonPropertyName("artikel_name")]
    public string? ArtikelName { get; set; }

    [JsonPropertyName("getraenke_marke")]
    public string? GetraenkeMarke { get; set; }

    [JsonPropertyName("getraenke_name")]
    public string? GetraenkeName { get; set; }

    [JsonPropertyName("getraenke_variante")]
    public string? GetraenkeVariante { get; set; }

    [JsonPropertyName("getraenke_groesse")]
    public string? GetraenkeGroesse { get; set; }

    /// <summary>
    /// This field is not nullable, so a row without menge reads as 0.
    /// </summary>
    [JsonPropertyName("menge")]
    public decimal Menge { get; set; }

    [JsonPropertyName("no_sale")]
    public bool? NoSale { get; set; }

    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; set; }

    [JsonPropertyName("bewegung_typ")]
    public string? BewegungTyp { get; set; }

    [JsonPropertyName("rechnungsnummer")]
    public string? Rechnungsnummer { get; set; }

    [JsonPropertyName("rechnung_position")]
    public int? RechnungPosition { get; set; }

    [JsonPropertyName("kaeufer_name")]
    public string? KaeuferName { get; set; }

    [JsonPropertyName("beschreibung")]
    public string? Beschreibung { get; set; }

    [JsonPropertyName("bemerkung")]
    public string? Bemerkung { get; set; }

    [JsonPropertyName("amount_eur")]
    public decimal? AmountEur { get; set; }
}

/// <summary>
/// PDF export request; report type and range go out in both spellings (reportType/report_type,
/// dateFrom/date_from, dateTo/date_to).
/// </summary>
public sealed class BilanzPdfRequestDto
{
    /// <summary>
    /// This property has no JsonPropertyName, so it is sent under the serializer's naming for
    /// ReportType. Report_Type must be set to the same value so that both spellings match.
    /// </summary>
    public string? ReportType { get; set; }

    [JsonPropertyName("report_type")]
    public string? Report_Type { get; set; }

    /// <summary>
    /// This follows the same pairing as ReportType: set DateFrom and Date_From together, and set
    /// DateTo and Date_To together.
    /// </summary>
    public DateOnly? DateFrom { get; set; }

    [JsonPropertyName("date_from")]
    public DateOnly? Date_From { get; set; }

    public DateOnly? DateTo { get; set; }

    [JsonPropertyName("date_to")]
    public DateOnly? Date_To { get; set; }

    [JsonPropertyName("stichtag")]
    public DateOnly? Stichtag { get; set; }

    [JsonPropertyName("artikel_id")]
    public string? ArtikelId { get; set; }

    /// <summary>
    /// Title and Note default to empty strings, so they are sent as strings even when left unset.
    /// </summary>
    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("note")]
    public string Note { get; set; } = "";
}
