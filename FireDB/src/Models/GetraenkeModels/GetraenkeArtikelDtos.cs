namespace FireDB.Models.GetraenkeModels;

/// <summary>
/// Drinks article as the server lists it (getraenke/artikel); prices in euros, minimum stock for
/// the stock warnings.
/// </summary>
public class GetraenkeArtikelReadDto
{
    public string getraenke_artikel_id { get; set; } = "";
    public string getraenke_barcode { get; set; } = "";
    public string getraenke_marke { get; set; } = "";
    public string getraenke_name { get; set; } = "";
    public string? getraenke_variante { get; set; }
    public string getraenke_groesse { get; set; } = "";
    public decimal? getraenke_ekpreis { get; set; }
    public decimal getraenke_vkpreis { get; set; }
    public decimal minimum_bestand { get; set; }

    /// <summary>
    /// For the invoice rows' picker: "Marke • Name • Variante • Größe", a blank part left out.
    /// </summary>
    public string display => string.Join(" • ", new[] { getraenke_marke, getraenke_name, getraenke_variante, getraenke_groesse }
        .Select(x => x?.Trim() ?? "").Where(x => !string.IsNullOrWhiteSpace(x)));
}

/// <summary>
/// New article; the server gives the id.
/// </summary>
public class GetraenkeArtikelCreateDto
{
    public string getraenke_barcode { get; set; } = "";
    public string getraenke_marke { get; set; } = "";
    public string getraenke_name { get; set; } = "";
    public string? getraenke_variante { get; set; }
    public string getraenke_groesse { get; set; } = "";
    public decimal? getraenke_ekpreis { get; set; }
    public decimal getraenke_vkpreis { get; set; }
    public decimal minimum_bestand { get; set; }
}

public class GetraenkeArtikelUpdateDto
{
    public string getraenke_barcode { get; set; } = "";
    public string getraenke_marke { get; set; } = "";
    public string getraenke_name { get; set; } = "";
    public string? getraenke_variante { get; set; }
    public string getraenke_groesse { get; set; } = "";
    public decimal? getraenke_ekpreis { get; set; }
    public decimal getraenke_vkpreis { get; set; }
    public decimal minimum_bestand { get; set; }
}
