/*
 * Ausruestung item as read back, with its quantity, pool flag and optional assignee.
 */
namespace FireDB.Models.AusruestungModels
{
    public class AusruestungReadDto
    {
        public string ausruestung_id { get; set; } = "";
        public string ausruestung_typ { get; set; } = "";
        public string barcode { get; set; } = "";
        public string ortswehr_name { get; set; }
        public int menge { get; set; }
        public bool pool { get; set; }
        public string? zugewiesen_zu { get; set; }
        /// <summary>
        /// Has no initializer, unlike the uniform and Dienst read bases, so a missing aktiv reads
        /// as false.
        /// </summary>
        public bool aktiv { get; set; }
    }
}
