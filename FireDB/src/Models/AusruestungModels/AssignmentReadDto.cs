/*
 * Holds an assignment of an item to a member as read back, with ids kept as strings.
 */
namespace FireDB.Models.AusruestungModels;

public class AssignmentReadDto
{
    public string zuweisung_id { get; set; } = "";
    public string bereich { get; set; } = "";
    public string typ { get; set; } = "";
    public string item_id { get; set; } = "";
    public string mitglied_id { get; set; } = "";
    /// <summary>
    /// Has no initializer, unlike the other strings, so it is null when the payload omits it.
    /// </summary>
    public string barcode {get; set;}
    public int menge {get; set; }
    public DateTime created_at { get; set; }
}
