/*
 * Request bodies for creating and updating an Einsatz report text; both carry the same Einsatz
 * number and text fields.
 */
namespace FireDB.Models;

public class EinsatzberichtTextCreateDto
{
    public string einsatznummer { get; set; }
    public string bericht_text { get; set; }
}

public class EinsatzberichtTextUpdateDto
{
    public string einsatznummer { get; set; }
    public string bericht_text { get; set; }
}
