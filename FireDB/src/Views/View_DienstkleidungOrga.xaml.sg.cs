/*
 * Builds one row of the pool-aggregate list in code: a grid whose top row holds four truncating
 * labels bound to a row's typ, modell, groesse and anzahl, and whose bottom row is a thin
 * separator across all columns. The typ label's converter is looked up by key, first in the owning
 * view's resources and then in the application's.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using FireDB.Models;

namespace FireDB.Views
{
    public partial class View_DienstkleidungOrga : ContentView
    {
        private sealed partial class PoolAggregateRowTemplate
        {
            internal View_DienstkleidungOrga root;

            /// <summary>
            /// Star columns split the width left after the three 8-unit gaps 2:3:1:1, so with 724
            /// units available typ gets 200, modell 300, groesse and anzahl 100 each.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var grid = new Grid
                {
                    RowDefinitions = new RowDefinitionCollection(
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(new GridLength(1d))),
                    ColumnDefinitions = new ColumnDefinitionCollection(
                        new ColumnDefinition(new GridLength(2d, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(3d, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(1d, GridUnitType.Star))),
                    ColumnSpacing = 8d,
                    Padding = new Thickness(8d, 4d),
                    MinimumHeightRequest = 24d
                };

                var typLabel = CreateCellLabel(0);
                // If the key is in neither resource dictionary, FindResource returns null and the
                // binding runs without a converter, showing typ unchanged.
                typLabel.SetBinding(Label.TextProperty, new Binding(nameof(PoolAggregateRowDto.typ), converter: FindResource("TitleCaseDe") as IValueConverter));
                grid.Children.Add(typLabel);

                var modellLabel = CreateCellLabel(1);
                modellLabel.SetBinding(Label.TextProperty, new Binding(nameof(PoolAggregateRowDto.modell)));
                grid.Children.Add(modellLabel);

                var groesseLabel = CreateCellLabel(2);
                groesseLabel.SetBinding(Label.TextProperty, new Binding(nameof(PoolAggregateRowDto.groesse)));
                grid.Children.Add(groesseLabel);

                var anzahlLabel = CreateCellLabel(3);
                anzahlLabel.SetBinding(Label.TextProperty, new Binding(nameof(PoolAggregateRowDto.anzahl)));
                grid.Children.Add(anzahlLabel);

                var separator = new BoxView
                {
                    HeightRequest = 1d,
                    Opacity = 0.08
                };
                // Labels are not given a row and so stay in row 0; the separator alone goes in the
                // fixed 1-unit second row.
                Grid.SetRow(separator, 1);
                Grid.SetColumnSpan(separator, 4);
                // A dynamic resource, so the separator takes on a new color when "SeparatorColor"
                // is replaced later.
                separator.SetDynamicResource(VisualElement.BackgroundColorProperty, "SeparatorColor");
                grid.Children.Add(separator);

                return grid;
            }

            /// <summary>
            /// Column index is expected in 0–3 to match the four column definitions.
            /// </summary>
            private static Label CreateCellLabel(int column)
            {
                var label = new Label
                {
                    LineBreakMode = LineBreakMode.TailTruncation,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontSize = 14d
                };
                Grid.SetColumn(label, column);
                return label;
            }

            private object FindResource(string key)
            {
                // Fails when root has not been set, so root should be assigned before
                // LoadDataTemplate for view-level resources to be found.
                if (root is VisualElement element && element.Resources.TryGetValue(key, out var value))
                    return value;
                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                    return value;
                return null;
            }
        }
    }
}
