/*
 * Data shapes for PA mask records: a read model with display helpers, a create model, and an
 * update model with exactly the create fields.
 */
namespace FireDB.Models.AtemschutzModels;

public class PAMaskenReadDto
{
    public string pa_maske_id { get; set; } = "";

    public string? pa_maskebarcode { get; set; }
    /// <summary>
    /// The check dates are non-nullable, so a payload without them yields DateTime.MinValue.
    /// </summary>
    public DateTime pa_maske_lastcheck { get; set; }
    public DateTime pa_maske_nextcheck { get; set; }
    public string? pa_maske_lastchecker { get; set; }
    public string? pa_maske_pruefdruck { get; set; }
    public string? pa_maske_zustand { get; set; }
    public string? ortswehr_id { get; set; }
    public string? ortswehr_name { get; set; }
    public string? zugewiesen_zu { get; set; }
    /// <summary>
    /// fahrzeug_typ and aktiv exist only on the read model.
    /// </summary>
    public string? fahrzeug_typ { get; set; }
    public bool aktiv { get; set; } = true;

    /// <summary>
    /// A blank barcode falls back to 'Maske #' followed by the id.
    /// </summary>
    public string DisplayText
        => string.IsNullOrWhiteSpace(pa_maskebarcode) ? "Maske #" + pa_maske_id : pa_maskebarcode;

    public int PaMaskeIdInt
        => int.TryParse(pa_maske_id, out var id) ? id : 0;

    /// <summary>
    /// Depends on aktiv alone; the check dates do not change it.
    /// </summary>
    public string StatusText
        => aktiv ? "einsatzbereit" : "NICHT einsatzbereit";
}

public class PAMaskenCreateDto
{
    public string pa_maske_id { get; set; } = "";

    public string? pa_maskebarcode { get; set; }
    public DateTime pa_maske_lastcheck { get; set; }
    public DateTime pa_maske_nextcheck { get; set; }
    public string? pa_maske_lastchecker { get; set; }
    public string? pa_maske_pruefdruck { get; set; }
    public string? pa_maske_zustand { get; set; }
    public string? ortswehr_id { get; set; }
    public string? ortswehr_name { get; set; }
    public string? zugewiesen_zu { get; set; }
}

public class PAMaskenUpdateDto : PAMaskenCreateDto
{
}
