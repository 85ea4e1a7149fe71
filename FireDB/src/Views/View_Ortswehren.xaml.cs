/*
 * Wraps an OrtswehrReadDto in a bindable list item that adds a selection flag and forwards the
 * DTO's fields read-only; missing vehicles become an empty list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FireDB.Client;
using FireDB.Client.Services;
using FireDB.Models;

namespace FireDB.Views;

public partial class View_Ortswehren : ContentView
{
    #region Hilfs-VM
    public sealed class OrtswehrListItemVm
    {
        public bool IsSelected { get; set; }

        /// <summary>
        /// Starts as an empty DTO, so the forwarded properties return null rather than throwing
        /// before Data is set.
        /// </summary>
        public OrtswehrReadDto Data { get; set; } = new();

        // Durchreichungen für Binding
        public string? ortswehr_id => Data.ortswehr_id;
        public string? ortswehr_name => Data.ortswehr_name;
        public string? ortswehr_strasse => Data.ortswehr_strasse;
        public int? ortswehr_plz => Data.ortswehr_plz;
        public string? ortswehr_ort => Data.ortswehr_ort;

        // Fahrzeuge (für Badges)
        public List<OrtswehrVehicleDto> fahrzeuge => Data.fahrzeuge ?? new();
    }
    #endregion
}
