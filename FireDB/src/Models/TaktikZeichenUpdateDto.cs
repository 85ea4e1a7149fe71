/*
 * Update body with the same three fields as the create body. name and state_json default to empty
 * strings.
 */
namespace FireDB.Models
{
    public sealed class TaktikZeichenUpdateDto
    {
        public string name { get; set; } = "";
        public string state_json { get; set; } = "";
        public Guid? fahrzeug_id { get; set; }
    }
}
