namespace FireDB.Models.AusruestungModels
{
    /// <summary>
    /// Only type and barcode get a default; the rest may be sent as null or 0.
    /// </summary>
    public class AusruestungCreateDto
    {
        // PFLICHT (laut Backend required)
        public string ausruestung_typ { get; set; } = "";
        public string barcode { get; set; } = "";

        // Optional / Default (Backend)
        public string ortswehr_name { get; set; } // maps zu ortswehr_id im Backend
        /// <summary>
        /// menge has no default, so it goes out as 0 unless set.
        /// </summary>
        public int menge { get; set; }
    }
}
