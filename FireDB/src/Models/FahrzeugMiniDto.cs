/*
 * Carries a vehicle's id, type and identifier for compact listings.
 */
namespace FireDB.Models
{
    public sealed class FahrzeugMiniDto
    {
        public Guid fahrzeug_id { get; set; }
        public string fahrzeug_typ { get; set; } = "";
        public string fahrzeug_kennung { get; set; } = "";

        /// <summary>
        /// Type and identifier are joined by two spaces, and the spaces stay even when a part is
        /// empty.
        /// </summary>
        public string Display =>
            fahrzeug_typ + "  " + fahrzeug_kennung;
    }
}
