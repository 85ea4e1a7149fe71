/*
 * Builds the visual for one catalogue entry in code, with no XAML. It is a grid with three equal
 * text columns bound by name to the manufacturer, model and type properties of
 * SchutzKatalogReadDto. A thin separator line sits under the columns. Values appear once the grid
 * gets a binding context.
 */
using FireDB.Models.SchutzkleidungModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public partial class View_SchutzkleidungOrga : ContentView
{
    private sealed partial class DataTemplateBuilder
    {
        /// <summary>
        /// Each call creates a new grid with its own labels, so entries never share controls. The
        /// bindings only name paths and read whatever binding context the grid is given.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // Row 0 is Auto, so its height follows the tallest wrapped label. Row 1 is fixed at
            // one unit for the separator. The equal 3* columns split the width evenly: 300 wide,
            // minus 16 padding and 2×8 spacing, gives about 89 per column.
            var grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(new GridLength(1d))
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(3d, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(3d, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(3d, GridUnitType.Star))
                },
                ColumnSpacing = 8d,
                Padding = new Thickness(8d, 4d),
                MinimumHeightRequest = 24d
            };

            var herstellerLabel = new Label
            {
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 14d
            };
            Grid.SetColumn(herstellerLabel, 0);
            // Using nameof keeps the binding path matched to the DTO property if that property is
            // renamed.
            herstellerLabel.SetBinding(Label.TextProperty, new Binding(nameof(SchutzKatalogReadDto.Hersteller)));
            grid.Children.Add(herstellerLabel);

            var modellLabel = new Label
            {
                LineBreakMode = LineBreakMode.WordWrap,
                Opacity = 0.9,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 14d
            };
            // The slightly lower opacity sets the model column apart from its neighbours.
            Grid.SetColumn(modellLabel, 1);
            modellLabel.SetBinding(Label.TextProperty, new Binding(nameof(SchutzKatalogReadDto.Modell)));
            grid.Children.Add(modellLabel);

            var typLabel = new Label
            {
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 14d
            };
            Grid.SetColumn(typLabel, 2);
            typLabel.SetBinding(Label.TextProperty, new Binding(nameof(SchutzKatalogReadDto.Typ)));
            grid.Children.Add(typLabel);

            var separator = new BoxView
            {
                HeightRequest = 1d,
                Opacity = 0.08
            };
            Grid.SetRow(separator, 1);
            // Spanning all three columns lets the line run under the whole row.
            Grid.SetColumnSpan(separator, 3);
            // As a dynamic resource, the colour follows later changes to the "SeparatorColor"
            // resource, such as a theme switch.
            separator.SetDynamicResource(VisualElement.BackgroundColorProperty, "SeparatorColor");
            grid.Children.Add(separator);

            return grid;
        }
    }
}
