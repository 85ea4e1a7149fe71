/*
 * Requests a usage entry for a member with a pageraet and a mask; the Einsatz and Dienst links are
 * optional, each given by Guid or number.
 */
using System;

namespace FireDB.Models.AtemschutzModels;

public sealed class NutzungCreateRequest
{
    public Guid? einsatz_id { get; set; }
    public string? einsatznummer { get; set; }
    public Guid? dienst_id { get; set; }
    public string? dienstnummer { get; set; }
    public Guid mitglied_id { get; set; }
    public int pageraet_id { get; set; }
    public int pa_maske_id { get; set; }
}
