/*
 * Carries the fields for creating a Flasche record: barcode, check dates and checker, pressures
 * and condition as text, and an optional Ortswehr by id or name.
 */
using System;

namespace FireDB.Models.AtemschutzModels
{
    public class FlaschenCreateDto
    {
        public string flasche_id { get; set; } = "";
        public string flaschebarcode { get; set; }
        /// <summary>
        /// Both check dates are non-nullable, so an unset date stays DateTime.MinValue rather than
        /// null.
        /// </summary>
        public DateTime flasche_lastcheck { get; set; }
        public DateTime flasche_nextcheck { get; set; }
        public string flasche_lastchecker { get; set; }
        public string flasche_pruefdruck { get; set; }
        public string flasche_fuelldruck { get; set; }
        public string flasche_zustand { get; set; }
        public int? ortswehr_id { get; set; }
        public string ortswehr_name { get; set; }
        public string zugewiesen_zu { get; set; }
    }
}
