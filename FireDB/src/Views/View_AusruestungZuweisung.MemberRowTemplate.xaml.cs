/*
 * Builds in code the visual for one member row: a padded grid with the item's Name above a faint
 * one-unit separator line.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public partial class View_AusruestungZuweisung : ContentView
{
    private sealed partial class MemberRowTemplate
    {
        internal object LoadDataTemplate()
        {
            Label label = new Label();
            BoxView separator = new BoxView();
            Grid grid = new Grid();
            // The first row sizes to the label's height, and the second is fixed at one unit so
            // the separator never grows.
            grid.RowDefinitions = new RowDefinitionCollection { new RowDefinition(GridLength.Auto), new RowDefinition(new GridLength(1, GridUnitType.Absolute)) };
            grid.ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Star) };
            grid.Padding = new Thickness(8, 4);
            label.SetBinding(Label.TextProperty, new Binding("Name"));
            label.FontSize = 14;
            // The label sets no row, so it sits in row 0.
            grid.Children.Add(label);
            separator.SetValue(Grid.RowProperty, 1);
            separator.SetValue(Grid.ColumnSpanProperty, 1);
            separator.SetValue(VisualElement.HeightRequestProperty, 1.0);
            separator.SetValue(VisualElement.OpacityProperty, 0.08);
            // A dynamic resource follows later changes to "SeparatorColor", such as a theme
            // switch, without rebuilding the row.
            separator.SetDynamicResource(VisualElement.BackgroundColorProperty, "SeparatorColor");
            grid.Children.Add(separator);
            return grid;
        }
    }
}
