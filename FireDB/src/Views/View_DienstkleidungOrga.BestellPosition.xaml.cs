/*
 * Declares a small private record of one order position, nested in the partial
 * View_DienstkleidungOrga class so only that class can create or read it.
 */
using CommunityToolkit.Maui.Storage;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using FireDB.Services;
using FireDB.ViewModels;
using Microsoft.Maui.Controls;
using Sharing = global::Microsoft.Maui.ApplicationModel.DataTransfer;

namespace FireDB.Views
{
    public partial class View_DienstkleidungOrga
    {
        private sealed class BestellPosition
        {
            /// <summary>
            /// The null! initializer only silences nullable warnings; the value still starts as
            /// null, so creators must set it, and E likewise, before use.
            /// </summary>
            public string Bestellung { get; set; } = null!;
            public string? Paeckchen { get; set; }
            public string E { get; set; } = null!;
            /// <summary>
            /// Defaults to 0 when not set.
            /// </summary>
            public int Anzahl { get; set; }
        }
    }
}
