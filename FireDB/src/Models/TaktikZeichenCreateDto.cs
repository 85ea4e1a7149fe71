/*
 * Create body for a TaktikZeichen with its name, its serialized state_json and an optional vehicle
 * id.
 */
namespace FireDB.Models
{
    public sealed class TaktikZeichenCreateDto
    {
        public string name { get; set; } = "";
        public string state_json { get; set; } = "";
        public Guid? fahrzeug_id { get; set; }
    }
}
