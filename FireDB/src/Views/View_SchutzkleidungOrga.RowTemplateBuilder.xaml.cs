using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

#if SECOND_COPY
record BestandRow(string Typ, string Modell, string Groesse, string DataGridKey, string PoolText, string PoolKey);
#endif

record MaterialCatalogItem(string Key, string Typ, string Modell);
record SizeCatalogItem(string Key, string Size);

public partial class View_SchutzkleidungOrga : ContentView
{
    private sealed class RowTemplateBuilder
    {
        /// <summary>
        /// Builds a new grid on each call, so no view is shared between rows.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // Row 0 sizes to the labels and row 1 holds the one-unit separator. Columns split the
            // free width 2:3:1:1, so 700 units give the model 300 and size and pool 100 each.
            var grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(new GridLength(1))
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(3, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                },
                ColumnSpacing = 8,
                Padding = new Thickness(8, 4),
                MinimumHeightRequest = 24
            };

            Label CreateCell(int column, string path)
            {
                var cell = new Label
                {
                    LineBreakMode = LineBreakMode.TailTruncation,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontSize = 14
                };
                Grid.SetColumn(cell, column);
                // nameof ties the path to the BestandRow property, which is resolved against the
                // row's binding context.
                cell.SetBinding(Label.TextProperty, new Binding(path));
                return cell;
            }

            grid.Children.Add(CreateCell(0, nameof(BestandRow.Typ)));
            grid.Children.Add(CreateCell(1, nameof(BestandRow.Modell)));
            grid.Children.Add(CreateCell(2, nameof(BestandRow.Groesse)));

            var poolLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.End,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 14,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(poolLabel, 3);
            poolLabel.SetBinding(Label.TextProperty, new Binding(nameof(BestandRow.PoolText), BindingMode.OneWay));
            grid.Children.Add(poolLabel);

            var separator = new BoxView
            {
                HeightRequest = 1,
                Opacity = 0.08
            };
            Grid.SetRow(separator, 1);
            // The span must match the four columns, or the line stops short of the right edge.
            Grid.SetColumnSpan(separator, 4);
            // A dynamic resource lets the line follow theme changes.
            separator.SetDynamicResource(VisualElement.BackgroundColorProperty, "SeparatorColor");
            grid.Children.Add(separator);

            return grid;
        }
    }
}
