/*
 * Partial update body: every field is nullable, so each one can be left null instead of a default
 * such as false or 0.
 */
namespace FireDB.Models.AusruestungModels
{
    public class AusruestungUpdateDto
    {
        public string? barcode { get; set; }
        public string? ortswehr_name { get; set; } // maps zu ortswehr_id im Backend

        public bool? aktiv {  get; set; }

        public int? menge {  get; set; }
    }
}
