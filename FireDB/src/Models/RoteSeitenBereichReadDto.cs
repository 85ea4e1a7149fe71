/*
 * Read model of one Bereich with its parent link, its ebene, its sortierung position and its
 * kontakt_count.
 */
namespace FireDB.Models
{
    public class RoteSeitenBereichReadDto
    {
        public string bereich_id { get; set; } = "";
        public string name { get; set; } = "";
        public string? parent_id { get; set; }
        public int ebene { get; set; }
        public int sortierung { get; set; }
        public int kontakt_count { get; set; }
    }
}
