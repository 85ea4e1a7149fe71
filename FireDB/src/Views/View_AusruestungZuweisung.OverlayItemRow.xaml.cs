using FELIS.Module;
using FireDB.Services;
using FireDB.Views.Popups;

namespace FireDB.Views;

public partial class View_AusruestungZuweisung : ContentView
{
    /// <summary>
    /// One overlay row per equipment entry; string fields default to empty so bindings never see
    /// null.
    /// </summary>
#if SECOND_COPY
    private sealed class OverlayItemRow
    {
        public string typ { get; set; } = "";
        public string hersteller { get; set; } = "";
        public string modell { get; set; } = "";
        public string groesse { get; set; } = "";
        /// <summary>
        /// Quantity defaults to zero.
        /// </summary>
        public int menge { get; set; }
    }
#endif

}
