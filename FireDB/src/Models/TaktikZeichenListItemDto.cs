/*
 * List entry for a TaktikZeichen. It matches the detail model minus state_json.
 */
namespace FireDB.Models
{
    public sealed class TaktikZeichenListItemDto
    {
        public Guid taktik_zeichen_id { get; set; }
        public string name { get; set; } = "";
        public string? png_url { get; set; }
        public Guid? fahrzeug_id { get; set; }
    }
}
