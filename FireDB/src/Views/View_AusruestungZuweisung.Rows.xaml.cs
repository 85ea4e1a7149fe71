using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Color = Microsoft.Maui.Graphics.Color;

namespace FireDB.Views;

public partial class View_AusruestungZuweisung : ContentView
{
    // Einfache Row-Modelle für die Overlay-Listen
    public sealed class OverlayItemRow : FireDB.Models.ItemDto
    {
        /// <summary>
        /// Defaults to 1, so a row built only from an ItemDto counts as a single piece.
        /// </summary>
        public int menge { get; init; } = 1;

        /// <summary>
        /// Copies each ItemDto field by hand, so a field added to ItemDto later stays at its
        /// default in the row until it is added here too. The source must not be null.
        /// </summary>
        public OverlayItemRow(FireDB.Models.ItemDto source)
        {
            // ItemDto-Felder kopieren
            item_id = source.item_id;
            gruppe = source.gruppe;
            typ = source.typ;
            hersteller = source.hersteller;
            modell = source.modell;
            groesse = source.groesse;
            beschaffungsjahr = source.beschaffungsjahr;
            barcode = source.barcode;
            created_at = source.created_at;
            updated_at = source.updated_at;
            placement = source.placement;
        }
    }

    // Eigenes Row-Modell für das Overlay "Zugewiesen an – Barcode …"
    //  - Spalten: Person (Name), Anzahl (Count)
    //  - Bewusst NICHT von ItemDto abgeleitet
    private sealed class OwnerRow
    {
        public string MitgliedId { get; init; } = "";
        public string Name { get; init; } = "";
        /// <summary>
        /// Number of pieces with this barcode held by the member.
        /// </summary>
        public int Count { get; init; }
    }

    /// <summary>
    /// Id and display name of a member the item can be assigned to.
    /// </summary>
    internal sealed record MitgliedListItem // Liste zur Item-Zuweisung
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
    }
}
