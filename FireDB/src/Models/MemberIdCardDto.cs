/*
 * Holds a member's names, fwk value, a base64 profile image with its MIME type, and qualification
 * flags.
 */
using System.Linq;

namespace FireDB.Models
{
    public class MemberIdCardDto
    {
        public string mitglied_id { get; set; } = "";
        public string vorname { get; set; }
        public string nachname { get; set; }
        public string fwk { get; set; }
        public string profilbild_base64 { get; set; }
        public string profilbild_mime { get; set; }
        public bool brandschutzerzieher { get; set; }
        public bool gruppenfuehrer { get; set; }
        public bool zugfuehrer { get; set; }
        public bool maschinist { get; set; }
        public bool maschinist_sonderfahrzeuge { get; set; }

        /// <summary>
        /// Joins non-blank names with a space: only nachname set gives just the nachname, neither
        /// gives "".
        /// </summary>
        public string display_name =>
            string.Join(" ", new[] { vorname, nachname }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }
}
