using System.Text.Json.Serialization;

namespace FireDB.Models.GetraenkeModels;

/// <summary>
/// Result of creating an order: the number given and whether its PDF was made.
/// </summary>
public sealed class GetraenkeBestellungCreateResultDto
{
    [JsonPropertyName("bestellung_id")]
    public string BestellungId { get; set; } = "";

    [JsonPropertyName("bestellnummer")]
    public string? Bestellnummer { get; set; }

    [JsonPropertyName("pdf_ok")]
    public bool PdfOk { get; set; }

    [JsonPropertyName("error_message")]
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// An order without invoice yet, for the invoice's order picker.
/// </summary>
public sealed class GetraenkeBestellungPickerDto
{
    public string bestellung_id { get; set; } = "";
    public string? bestellnummer { get; set; }
    public DateTime? bestell_datum { get; set; }

    /// <summary>
    /// Number and date, e.g. "B-2024-001 • 05.03.2024"; a missing part is left out.
    /// </summary>
    public string display => string.Join(" • ", new[]
    {
        bestellnummer?.Trim() ?? "",
        bestell_datum?.ToString("dd.MM.yyyy") ?? ""
    }.Where(x => !string.IsNullOrWhiteSpace(x)));
}

/// <summary>
/// Invoice prefill from an order: supplier and positions (prices in cents).
/// </summary>
public sealed class GetraenkeBestellungPrefillDto
{
    public string? getraenke_lieferid { get; set; }
    public List<GetraenkeBestellungPrefillPositionDto>? positionen { get; set; } = new();
}

public sealed class GetraenkeBestellungPrefillPositionDto
{
    public int pos_nr { get; set; }
    public string? getraenke_artikel_id { get; set; }
    public int menge { get; set; }
    public int ek_preis_cent { get; set; }
}
