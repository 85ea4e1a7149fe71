/*
 * Holds a Flasche record as read back: the create fields plus fahrzeug_typ and an aktiv flag.
 */
using System;

namespace FireDB.Models.AtemschutzModels
{
    public class FlaschenReadDto
    {
        public string flasche_id { get; set; } = "";
        public string flaschebarcode { get; set; }
        public DateTime flasche_lastcheck { get; set; }
        public DateTime flasche_nextcheck { get; set; }
        public string flasche_lastchecker { get; set; }
        public string flasche_pruefdruck { get; set; }
        public string flasche_fuelldruck { get; set; }
        public string flasche_zustand { get; set; }
        public int? ortswehr_id { get; set; }
        public string ortswehr_name { get; set; }
        public string fahrzeug_typ { get; set; }
        public string zugewiesen_zu { get; set; }
        /// <summary>
        /// Defaults to true, so a payload that omits aktiv leaves the record marked active.
        /// </summary>
        public bool aktiv { get; set; } = true;
    }
}
