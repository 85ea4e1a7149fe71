/*
 * Holds a Grundgeraet record as read back: the create fields plus an aktiv flag that defaults to
 * true when the payload omits it.
 */
using System;

namespace FireDB.Models.AtemschutzModels
{
    public class GrundgeraeteReadDto
    {
        public string grundgeraet_id { get; set; } = "";
        public string grundgeraetbarcode { get; set; }
        public DateTime grundgeraet_lastcheck { get; set; }
        public DateTime grundgeraet_nextcheck { get; set; }
        public string grundgeraet_lastchecker { get; set; }
        public string grundgeraet_pruefdruck { get; set; }
        public string grundgeraet_zustand { get; set; }
        /// <summary>
        /// Nullable, so a record without an Ortswehr reads as null rather than 0.
        /// </summary>
        public int? ortswehr_id { get; set; }
        public string ortswehr_name { get; set; }
        public string zugewiesen_zu { get; set; }
        public bool aktiv { get; set; } = true;
    }
}
