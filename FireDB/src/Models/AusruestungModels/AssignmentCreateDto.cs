namespace FireDB.Models.AusruestungModels;

public class AssignmentCreateDto
{
    public string bereich { get; set; } = ""; // ausrüstung | ausgeh_uniform | dienst
    public string item_id { get; set; } = ""; // UUID
    public string mitglied_id { get; set; } = ""; // UUID
    /// <summary>
    /// If not set, one piece is assigned.
    /// </summary>
    public int menge {get; set; } = 1;        // optional default 1
}
