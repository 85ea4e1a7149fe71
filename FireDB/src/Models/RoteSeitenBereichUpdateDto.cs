/*
 * Update body in which only name and sortierung can be given. Both are nullable.
 */
namespace FireDB.Models
{
    public class RoteSeitenBereichUpdateDto
    {
        public string? name { get; set; }
        public int? sortierung { get; set; }
    }
}
