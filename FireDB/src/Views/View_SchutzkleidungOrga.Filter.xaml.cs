/*
 * Builds and updates the manufacturer filter list of a MAUI content view and defines how catalog
 * entries are displayed. Load and the add command both assign a new list through FilterMarken, so
 * its setter raises change notification each time.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FireDB.Client;
using FireDB.Models.SchutzkleidungModels;
using System.Collections.Generic;
using System.Linq;

namespace FireDB.Views;

using CommunityToolkit.Mvvm.ComponentModel;
using FireDB.Client;
using Microsoft.Maui.Controls;

public partial class View_SchutzkleidungOrga : ContentView
{
    private List<FilterItem> _filterMarken = new();
    /// <summary>
    /// Only assigning a new list notifies bound views; adding to the existing List in place raises
    /// no notification.
    /// </summary>
    public List<FilterItem> FilterMarken { get => _filterMarken; set { _filterMarken = value; OnPropertyChanged(); } }
    public sealed class FilterItem { public string Text { get; set; } = string.Empty; }

    /// <summary>
    /// Builds a new List with the added filter, so the generated property setter raises change
    /// notification and bound views show the new filter.
    /// </summary>
    [RelayCommand]
    private void HandleFilterAdd(string hersteller)
    => FilterMarken = new List<FilterItem>(FilterMarken) { new FilterItem { Text = hersteller } };

    private void Load()
    {
        // Duplicate manufacturers collapse to one entry, sorted by the default string order; an
        // empty catalog yields an empty filter list.
        FilterMarken = _katalogAll
            .Select(x => x.Hersteller)
            .Distinct()
            .OrderBy(m => m)
            .Select(m => new FilterItem { Text = m })
            .ToList();
    }

    private static DataTemplate CreateKatalogItemTemplate()
    => new DataTemplate(() =>
    {
        var hersteller = new Label();
        // The typed bindings expect each item's binding context to be a SchutzKatalogReadDto.
        hersteller.SetBinding(Label.TextProperty, static (SchutzKatalogReadDto k) => k.Hersteller);

        var modell = new Label();
        modell.SetBinding(Label.TextProperty, static (SchutzKatalogReadDto k) => k.Modell);

        var typ = new Label();
        typ.SetBinding(Label.TextProperty, static (SchutzKatalogReadDto k) => k.Typ);

        return new VerticalStackLayout { Children = { hersteller, modell, typ } };
    });
}
