/*
 * Carries the fields for creating a Lungenautomat record: barcode, check dates and checker, test
 * pressure and condition as text, and an optional Ortswehr by id or name.
 */
using System;

namespace FireDB.Models.AtemschutzModels
{
    public class LungenautomatenCreateDto
    {
        public string lungenautomat_id { get; set; } = "";
        public string lungenautomatbarcode { get; set; }
        /// <summary>
        /// Both check dates are non-nullable and stay DateTime.MinValue when unset.
        /// </summary>
        public DateTime lungenautomat_lastcheck { get; set; }
        public DateTime lungenautomat_nextcheck { get; set; }
        public string lungenautomat_lastchecker { get; set; }
        public string lungenautomat_pruefdruck { get; set; }
        public string lungenautomat_zustand { get; set; }
        public int? ortswehr_id { get; set; }
        public string ortswehr_name { get; set; }
        public string zugewiesen_zu { get; set; }
    }
}
