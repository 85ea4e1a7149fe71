/*
 * Builds a data template that shows each vehicle as its type stacked above its identifier, both
 * bound to an OrtswehrVehicleDto item.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Models;
using FireDB.Shared;
using System.Net.Http.Json;
using System.Text.Json;

namespace FireDB.Views;

public partial class View_Ortswehren : ContentView
{
    /// <summary>
    /// The loader lambda runs once per created item, so each item gets its own labels.
    /// </summary>
    private static DataTemplate CreateFahrzeugTemplate() => new(() =>
    {
        var typ = new Label();
        // The typed lambda binding reads from the item set as the label's binding context.
        typ.SetBinding(Label.TextProperty, static (OrtswehrVehicleDto v) => v.fahrzeug_typ);

        var kennung = new Label();
        kennung.SetBinding(Label.TextProperty, static (OrtswehrVehicleDto v) => v.fahrzeug_kennung);

        return new VerticalStackLayout { Children = { typ, kennung } };
    });
}
