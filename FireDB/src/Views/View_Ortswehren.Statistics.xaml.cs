using FireDB.Models;
using FireDB.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FireDB.Views;

public partial class View_Ortswehren : ContentView
{
    // 🚀 Fleet Statistiken (offline berechnet)
    public int? TotalOrtswehren => _all?.Count;
    /// <summary>
    /// Counts only stations whose vehicle list is non-null and has at least one entry; null while
    /// the list is not loaded.
    /// </summary>
    public int? WithFahrzeugeCount => _all?.Count(x => x.fahrzeuge is { Count: > 0 });
    /// <summary>
    /// Null and empty vehicle lists both count as without vehicles, so this plus the previous count
    /// equals the total.
    /// </summary>
    public int? WithoutFahrzeugeCount => _all?.Count(x => x.fahrzeuge is null || x.fahrzeuge.Count == 0);

    private List<OrtswehrReadDto>? _all => _items.Select(x => x.Data).ToList();

#if SECOND_COPY
    public partial class OrtswehrListItemVm : ObservableObject
    {
        public string? ortswehr_id { get; set; }
        public string? ortswehr_name { get; set; }
        public string? ortswehr_strasse { get; set; }
        public int? ortswehr_plz { get; set; }
        public string? ortswehr_ort { get; set; }
        public List<OrtswehrVehicleDto>? fahrzeuge { get; set; }

        public OrtswehrListItemVm(
            string? ortswehr_id,
            string? ortswehr_name,
            string? ortswehr_strasse,
            int? ortswehr_plz,
            string? ortswehr_ort,
            List<OrtswehrVehicleDto>? fahrzeuge)
        {
            this.ortswehr_id = ortswehr_id;
            this.ortswehr_name = ortswehr_name;
            this.ortswehr_strasse = ortswehr_strasse;
            this.ortswehr_plz = ortswehr_plz;
            this.ortswehr_ort = ortswehr_ort;
            this.fahrzeuge = fahrzeuge;
        }

        /// <summary>
        /// Generated property raises change notifications so the list can show selection; other
        /// fields do not notify.
        /// </summary>
        [ObservableProperty]
        bool isSelected;
    }
#endif
}
