/*
 * Data shapes for PA device records: a read model with display helpers, a create model, and an
 * update model that inherits the create fields unchanged. Under default serializer naming the
 * lowercase property names are the JSON member names, and pageraet_id is handled by
 * FlexibleStringConverter.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models.AtemschutzModels;

public class PAGeraeteReadDto
{
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string pageraet_id { get; set; } = "";

    public string? pageraetbarcode { get; set; }
    public string? grundgeraet_id { get; set; }
    public string? flasche_id { get; set; }
    public string? lungenautomat_id { get; set; }
    public string? ortswehr_id { get; set; }
    public string? ortswehr_name { get; set; }
    public string? pag_warneinrichtung { get; set; }
    public string? pag_sichtpruefung { get; set; }
    public string? pag_dichtpruefung { get; set; }
    public string? pag_fuelldruck { get; set; }
    public DateTime? pag_lastcheck { get; set; }
    public DateTime? pag_nextcheck { get; set; }
    public string? pag_lastchecker { get; set; }
    public string? pag_lastcheckbar { get; set; }
    public string? zugewiesen_zu { get; set; }
    /// <summary>
    /// Defaults to true, so a read payload without aktiv deserializes as active. The create and
    /// update models have no aktiv field.
    /// </summary>
    public bool aktiv { get; set; } = true;

    /// <summary>
    /// Falls back to the id when the barcode is blank: with no barcode and id '12' the text is
    /// 'Gerät #12'.
    /// </summary>
    public string DisplayText
        => string.IsNullOrWhiteSpace(pageraetbarcode) ? "Gerät #" + pageraet_id : pageraetbarcode;

    /// <summary>
    /// Ids that are not numeric, such as 'A7', give 0.
    /// </summary>
    public int PageraetIdInt
        => int.TryParse(pageraet_id, out var id) ? id : 0;
}

public class PAGeraeteCreateDto
{
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string pageraet_id { get; set; } = "";

    public string? pageraetbarcode { get; set; }
    public string? grundgeraet_id { get; set; }
    public string? flasche_id { get; set; }
    public string? lungenautomat_id { get; set; }
    public string? ortswehr_id { get; set; }
    public string? ortswehr_name { get; set; }
    public string? pag_warneinrichtung { get; set; }
    public string? pag_sichtpruefung { get; set; }
    public string? pag_dichtpruefung { get; set; }
    public string? pag_fuelldruck { get; set; }
    public DateTime? pag_lastcheck { get; set; }
    public DateTime? pag_nextcheck { get; set; }
    public string? pag_lastchecker { get; set; }
    public string? pag_lastcheckbar { get; set; }
    public string? zugewiesen_zu { get; set; }
}

public class PAGeraeteUpdateDto : PAGeraeteCreateDto
{
}
