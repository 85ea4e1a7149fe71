/*
 * Defines the JSON shapes for KoAtEx records, each tying a mitglied to an einsatz with the flags
 * pa_getragen and dekontaminiert, an optional expodauer_minuten, gefahrstoff, bemerkung and three
 * string lists, plus two per-einsatz views.
 */
using System;
using System.Collections.Generic;

namespace FireDB.Models
{
    /// <summary>
    /// Repeats the Create fields rather than inheriting them, and adds koatex_id and created_at.
    /// </summary>
    public class KoAtExDokuReadDto
    {
        public string koatex_id { get; set; } = "";
        public string einsatz_id { get; set; }
        public string einsatznummer { get; set; }
        public string mitglied_id { get; set; }
        public string mitgliedvorname { get; set; }
        public string mitgliednachname { get; set; }
        public bool pa_getragen { get; set; }
        public bool dekontaminiert { get; set; }
        public int? expodauer_minuten { get; set; }
        public string gefahrstoff { get; set; }
        public string bemerkung { get; set; }
        public DateTime created_at { get; set; }
        /// <summary>
        /// The three lists start empty, so a record without entries serializes them as empty
        /// arrays.
        /// </summary>
        public List<string> expositionsarten { get; set; } = new();
        public List<string> expositionsszenarien { get; set; } = new();
        public List<string> einsatzarten { get; set; } = new();
    }

    public class KoAtExDokuCreateDto
    {
        public string einsatz_id { get; set; }
        public string einsatznummer { get; set; }
        public string mitglied_id { get; set; }
        public string mitgliedvorname { get; set; }
        public string mitgliednachname { get; set; }
        public bool pa_getragen { get; set; }
        public bool dekontaminiert { get; set; }
        public int? expodauer_minuten { get; set; }
        public string gefahrstoff { get; set; }
        public string bemerkung { get; set; }
        public List<string> expositionsarten { get; set; } = new();
        public List<string> expositionsszenarien { get; set; } = new();
        public List<string> einsatzarten { get; set; } = new();
    }

    /// <summary>
    /// Adds nothing, so an update sends the same fields as a create, including the full lists.
    /// </summary>
    public class KoAtExDokuUpdateDto : KoAtExDokuCreateDto
    {
    }

    /// <summary>
    /// Summary of one einsatz: its id and six descriptive text fields.
    /// </summary>
    public class KoAtExPerEinsatzListDto
    {
        public string einsatz_id { get; set; } = "";
        public string einsatznummer { get; set; }
        public string einsatzschadenart { get; set; }
        public string einsatzstrasse { get; set; }
        public string einsatzort { get; set; }
        public string einsatzalarmart { get; set; }
        public string einsatzleiter { get; set; }
    }

    /// <summary>
    /// Per-member subset of a record within one einsatz, without koatex_id, duration or remark.
    /// </summary>
    public class KoAtExPerEinsatzTeilnehmerDto
    {
        public string mitglied_id { get; set; }
        public string mitgliedvorname { get; set; }
        public string mitgliednachname { get; set; }
        public List<string> expositionsarten { get; set; } = new();
        public bool pa_getragen { get; set; }
        public string gefahrstoff { get; set; }
        public bool dekontaminiert { get; set; }
    }
}
