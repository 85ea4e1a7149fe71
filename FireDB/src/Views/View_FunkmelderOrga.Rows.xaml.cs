using FireDB.Models;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public partial class View_FunkmelderOrga : ContentView, IOverlayAware
{
    private sealed class OrtswehrRead
    {
        public string ortswehr_name { get; set; }
    }

#if SECOND_COPY
    public sealed class FunkmelderRowVm
    {
        public string funkmelder_id { get; init; } = "";
        public string funkmelder_typ { get; init; } = "";
        public string ortswehr_name { get; init; } = "";
        public string display_person { get; init; } = "";
    }
#endif

    public sealed class AssignMemberRow
    {
        public AssignMemberRow(QuavivelMemberSummaryDto source)
        {
            MitgliedId = source.MitgliedId;
            // Null name parts become empty strings, so the fallback below never prints "null".
            Vorname = source.Vorname ?? string.Empty;
            Nachname = source.Nachname ?? string.Empty;
            // DisplayName falls back to "Vorname Nachname" when the source name is blank; Trim
            // drops the space if either part is empty, so only a first name gives "Anna", not
            // "Anna ".
            DisplayName = string.IsNullOrWhiteSpace(source.DisplayName)
                ? $"{Vorname} {Nachname}".Trim()
                : source.DisplayName;
            Abteilung = source.Abteilung ?? string.Empty;
            Dienstgrad = source.Dienstgrad ?? string.Empty;
        }

        public string MitgliedId { get; }
        public string Vorname { get; }
        public string Nachname { get; }
        public string DisplayName { get; }
        public string Abteilung { get; }
        public string Dienstgrad { get; }
        /// <summary>
        /// Exposes Abteilung under the same name FunkmelderRowVm uses, so both row types can bind
        /// to ortswehr_name.
        /// </summary>
        public string ortswehr_name => Abteilung;
    }
}
