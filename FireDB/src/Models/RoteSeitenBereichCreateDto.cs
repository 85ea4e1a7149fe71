/*
 * Create body for a Bereich with its name, its ebene and an optional parent_id.
 */
namespace FireDB.Models
{
    public class RoteSeitenBereichCreateDto
    {
        public string name { get; set; } = "";
        public int ebene { get; set; }
        public string? parent_id { get; set; }
    }
}
