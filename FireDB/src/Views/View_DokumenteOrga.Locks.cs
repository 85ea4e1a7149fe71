/*
 * Holds synchronization state shared by the view, plus a row model whose InfoLine renders its
 * fields as one text line. The locks are static, while the active flag belongs to each instance.
 */
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json;
using Font = Microsoft.Maui.Graphics.Font;

namespace FireDB.Views
{
    public partial class View_DokumenteOrga : ContentView
    {

        /// <summary>
        /// Static, so every instance of the view shares it; starting as a completed task means
        /// awaiting it before any reassignment finishes at once.
        /// </summary>
        private static Task _schritt01Lock = Task.CompletedTask;
        private static Task _schritt02Lock = Task.CompletedTask;

        /// <summary>
        /// Each SemaphoreSlim(1,1) admits one holder at a time across all instances; a holder that
        /// never releases leaves later waiters blocked.
        /// </summary>
        private static readonly SemaphoreSlim _templateUploadLock = new(1, 1);
        private static readonly SemaphoreSlim _templateStatusLock = new(1, 1);
        private static readonly SemaphoreSlim _uploadLock = new(1, 1);
        private static readonly SemaphoreSlim _docxTemplateCacheLock = new(1, 1);
        private static readonly SemaphoreSlim _uiUpdateLock = new(1, 1);
        private static readonly SemaphoreSlim _templateRowsUiLock = new(1, 1);
        private static readonly SemaphoreSlim _editorReloadLock = new(1, 1);

        /// <summary>
        /// volatile, so a write on one thread is visible to reads on other threads without taking a
        /// lock.
        /// </summary>
        private volatile bool _pageActive;

        public sealed class VorlageRow
        {
            public string Id { get; set; } = "";
            public int Version { get; set; }
            public string Filename { get; set; } = "";
            public string Typ { get; set; } = "";
            public bool Active { get; set; }
            public bool Exists { get; set; }

            /// <summary>
            /// For Typ "a", Version 2, Active true and Exists false, this yields "typ=a | v2 |
            /// active=yes | exists=no".
            /// </summary>
            public string InfoLine =>
                $"typ={Typ} | v{Version} | active={(Active ? "yes" : "no")} | exists={(Exists ? "yes" : "no")}";
        }
    }
}
