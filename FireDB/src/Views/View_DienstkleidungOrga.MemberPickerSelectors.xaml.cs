using FireDB.Shared;
using Microsoft.Maui.Controls;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using FireDB.Client.Services;
using FireDB.Services;

namespace FireDB.Views
{
    public partial class View_DienstkleidungOrga : ContentView
    {
        // Hilfsfunktionen für die Mitglieder-Auswahl
        private sealed class MemberPickerSelectors
        {
            // Liefert den Anzeigenamen eines Mitglieds und ob einer vorhanden ist
            private static (string, bool) GetMemberDisplay(MitgliedReadDtoEx member)
            {
                // Only a non-null member can supply FullName; the flag is then true even if
                // FullName is empty.
                if (member != null)
                {
                    return (member.FullName, true);
                }
                // For a null member this yields (null, false): the picker gets no name and the
                // flag tells it none is present, so callers must check the flag before using the
                // string.
                return default;
            }

            // Liefert das Mitglied selbst als Auswahlobjekt
            private static object GetMemberItem(MitgliedReadDtoEx member)
            {
                // The member object itself is passed through unchanged, so a null entry stays
                // null.
                return member;
            }
        }
    }
}
