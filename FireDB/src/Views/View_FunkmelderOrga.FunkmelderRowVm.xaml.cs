/*
 * Defines a row model nested in the view, holding four text values for one displayed row.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using FireDB.Shared;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public partial class View_FunkmelderOrga : ContentView, IOverlayAware
{
    public partial class FunkmelderRowVm : ObservableObject
    {
        /// <summary>
        /// Each value starts as an empty string, so a fresh row never holds null.
        /// </summary>
        public string funkmelder_id { get; set; } = "";
        public string funkmelder_typ { get; set; } = "";
        public string ortswehr_name { get; set; } = "";
        public string display_person { get; set; } = "";
    }
}
