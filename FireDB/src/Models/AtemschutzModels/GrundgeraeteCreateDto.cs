/*
 * Carries the fields for creating a Grundgeraet record: barcode, check dates and checker, test
 * pressure and condition as text, and an optional Ortswehr by id or name.
 */
using System;

namespace FireDB.Models.AtemschutzModels
{
    public class GrundgeraeteCreateDto
    {
        public string grundgeraet_id { get; set; } = "";
        public string grundgeraetbarcode { get; set; }
        /// <summary>
        /// Non-nullable, so an unset date stays DateTime.MinValue.
        /// </summary>
        public DateTime grundgeraet_lastcheck { get; set; }
        public DateTime grundgeraet_nextcheck { get; set; }
        public string grundgeraet_lastchecker { get; set; }
        public string grundgeraet_pruefdruck { get; set; }
        public string grundgeraet_zustand { get; set; }
        public int? ortswehr_id { get; set; }
        public string ortswehr_name { get; set; }
        public string zugewiesen_zu { get; set; }
    }
}
