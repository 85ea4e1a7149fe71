/*
 * Holds a member record as read: nullable personal and address fields, lists of relatives,
 * ausbildungen and lehrgaenge that start empty, and computed display strings that join only
 * non-blank parts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace FireDB.Models
{
    public class JfMitgliedReadDto
    {
        public string mitglied_id { get; set; } = "";

        public string? vorname { get; set; }

        public string? nachname { get; set; }

        public string? geburt { get; set; }

        public string? strasse { get; set; }

        public string? hausnr { get; set; }

        public string? geschlecht { get; set; }

        public string? plz { get; set; }

        public string? ort { get; set; }

        public string? ortsteil { get; set; }

        public string? fwk { get; set; }

        public string? profilbild_base64 { get; set; }

        public string? profilbild_mime { get; set; }

        public string? abteilung { get; set; }

        public string? funktion { get; set; }

        public List<JfAngehoerigerReadDto> angehoerige { get; set; } = new List<JfAngehoerigerReadDto>();

        public List<string> ausbildungen { get; set; } = new List<string>();

        public List<string> lehrgaenge { get; set; } = new List<string>();

        public string display_name =>
            string.Join(" ",
                new[] { vorname, nachname }
                .Where(x => !string.IsNullOrWhiteSpace(x)));

        /// <summary>
        /// Uses funktion when it is non-blank, else abteilung, else an empty string; a funktion of
        /// only spaces falls through to abteilung.
        /// </summary>
        public string rolle =>
            !string.IsNullOrWhiteSpace(funktion)
                ? funktion!
                : abteilung ?? "";

        /// <summary>
        /// Joins street and house number with a space, so "Ring" and "5" give "Ring 5"; either one
        /// alone stands by itself.
        /// </summary>
        public string adresse =>
            string.Join(" ",
                new[] { strasse, hausnr }
                .Where(x => !string.IsNullOrWhiteSpace(x)));

        /// <summary>
        /// Puts plz before ort, separated by a space, and skips blank parts.
        /// </summary>
        public string wohnort =>
            string.Join(" ",
                new[] { plz, ort }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    public class JfAngehoerigerReadDto
    {
        public string? art { get; set; }

        public string? vorname { get; set; }

        public string? name { get; set; }

        public string? anrede { get; set; }

        public string? erreichb1 { get; set; }

        public string? erreichb2 { get; set; }

        public string? erreichb4 { get; set; }

        public string? erreichb5 { get; set; }

        /// <summary>
        /// Places anrede before vorname and name, so "Herr", "A" and "B" read "Herr A B"; blank
        /// parts are dropped.
        /// </summary>
        public string display_name =>
            string.Join(" ",
                new[] { anrede, vorname, name }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
    }
}
