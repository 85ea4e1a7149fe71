/*
 * Holds a usage entry as read back, with member names and Einsatz or Dienst numbers as nullable
 * display text.
 */
using System;

namespace FireDB.Models.AtemschutzModels;

public sealed class NutzungReadDto
{
    public int nutzung_pa_geraet_id { get; set; }
    public DateTime created_at { get; set; }

    public string? mitgliedvorname { get; set; }
    public string? mitgliednachname { get; set; }
    public string? einsatznummer { get; set; }
    public string? dienstnummer { get; set; }
}
