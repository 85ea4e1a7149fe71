/*
 * Holds one member's id, first and last name, and latitude and longitude for placing a map point.
 */
namespace FireDB.Models
{
    public sealed class MitgliedMapPointDto
    {
        public string mitglied_id { get; set; } = "";
        public double lat { get; set; }
        public double lon { get; set; }
        public string vorname { get; set; } = "";
        public string nachname { get; set; } = "";
    }
}
