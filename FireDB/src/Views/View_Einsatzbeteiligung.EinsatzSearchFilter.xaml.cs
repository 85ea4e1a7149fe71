using FireDB.Models;
using FireDB.Services;
using Microsoft.Maui.Graphics;
using System;
using System.Linq;
using System.Net.Http.Json;
#if WINDOWS
using Windows.UI;
#endif

namespace FireDB.Views;

public partial class View_Einsatzbeteiligung : ContentView
{
    private sealed class EinsatzSearchFilter
    {
        /// <summary>
        /// Must be lowercase and non-null: only the fields get lowercased, and a null query makes
        /// Contains throw.
        /// </summary>
        public string query;

        internal bool Matches(EinsatzReadDto x)
        {
            // A null number counts as empty, so an empty query matches every incident.
            return (x.einsatznummer ?? string.Empty).ToLowerInvariant().Contains(query)
                || (x.einsatzschadenart?.ToLowerInvariant().Contains(query) ?? false)
                || (x.einsatzstrasse?.ToLowerInvariant().Contains(query) ?? false)
                || (x.einsatzort?.ToLowerInvariant().Contains(query) ?? false);
        }
    }
}
