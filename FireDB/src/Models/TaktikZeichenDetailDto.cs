/*
 * Full TaktikZeichen record with its id, name, state_json, an optional PNG URL and an optional
 * vehicle id.
 */
namespace FireDB.Models
{
    public sealed class TaktikZeichenDetailDto
    {
        public Guid taktik_zeichen_id { get; set; }
        public string name { get; set; } = "";
        public string state_json { get; set; } = "";
        public string? png_url { get; set; }
        public Guid? fahrzeug_id { get; set; }
    }
}
