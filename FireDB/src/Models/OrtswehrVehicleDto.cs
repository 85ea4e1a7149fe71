/*
 * Holds a vehicle's type and identifier as listed under an Ortswehr. Both may be null.
 */
namespace FireDB.Models
{
    public class OrtswehrVehicleDto
    {
        public string? fahrzeug_typ { get; set; }
        public string? fahrzeug_kennung { get; set; }
    }
}
