/*
 * Holds a Lungenautomat record as read back, identical to the create fields apart from the aktiv
 * flag.
 */
using System;

namespace FireDB.Models.AtemschutzModels
{
    public class LungenautomatenReadDto
    {
        public string lungenautomat_id { get; set; } = "";
        public string lungenautomatbarcode { get; set; }
        public DateTime lungenautomat_lastcheck { get; set; }
        public DateTime lungenautomat_nextcheck { get; set; }
        public string lungenautomat_lastchecker { get; set; }
        public string lungenautomat_pruefdruck { get; set; }
        public string lungenautomat_zustand { get; set; }
        public int? ortswehr_id { get; set; }
        public string ortswehr_name { get; set; }
        public string zugewiesen_zu { get; set; }
        /// <summary>
        /// Defaults to true, so a payload that omits aktiv leaves the record marked active.
        /// </summary>
        public bool aktiv { get; set; } = true;
    }
}
