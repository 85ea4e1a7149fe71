using System.Text.Json.Serialization;

namespace FireDB.Models.GetraenkeModels;

/// <summary>
/// One article of the stock list (getraenke/lager/artikel): current stock, minimum and the
/// effective sale price.
/// </summary>
public sealed class GetraenkeLagerArtikelReadDto
{
    [JsonPropertyName("getraenke_artikel_id")]
    public string GetraenkeArtikelId { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("hersteller")]
    public string? Hersteller { get; set; }

    [JsonPropertyName("bestand")]
    public double Bestand { get; set; }

    [JsonPropertyName("minimum_bestand")]
    public double MinimumBestand { get; set; }

    [JsonPropertyName("no_sale")]
    public bool NoSale { get; set; }

    [JsonPropertyName("vk_preis_effektiv")]
    public decimal VkPreisEffektiv { get; set; }
}

/// <summary>
/// One article line of a consumption (service, vehicle, other); camelCase like its header.
/// </summary>
public sealed class GetraenkeVerbrauchPositionCreateDto
{
    [JsonPropertyName("artikelId")]
    public string ArtikelId { get; set; } = "";

    [JsonPropertyName("menge")]
    public double Menge { get; set; }

    [JsonPropertyName("bemerkung")]
    public string? Bemerkung { get; set; }
}
