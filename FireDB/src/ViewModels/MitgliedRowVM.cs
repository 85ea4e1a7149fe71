/*
 * Read-only row for a member list, set once through the constructor; Dienstgrad and Ortswehr turn
 * null into an empty string, while DisplayName is stored as given.
 */
using System;

namespace FireDB.ViewModels
{
    public sealed class MitgliedRowVM
    {
        public Guid MitgliedId { get; }
        public string DisplayName { get; } // z.B. "Vorname Nachname"
        public string Dienstgrad { get; }
        public string Ortswehr { get; }

        public MitgliedRowVM(Guid id, string displayName, string dienstgrad, string ortswehr)
        {
            MitgliedId = id;
            DisplayName = displayName;
            Dienstgrad = dienstgrad ?? "";
            Ortswehr = ortswehr ?? "";
        }
    }
}
