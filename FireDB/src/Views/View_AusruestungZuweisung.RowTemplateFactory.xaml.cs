/*
 * Builds one list row in code: the bound name sits on the left, the bound count sits right-aligned
 * beside it, and a one-unit separator runs underneath both.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace FireDB.Views
{
    public partial class View_AusruestungZuweisung : ContentView
    {
        private sealed partial class RowTemplateFactory
        {
            internal object LoadDataTemplate()
            {
                // The second row is fixed at one unit high to hold the separator. The first column
                // takes the star-sized width left over after the auto-sized count column.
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
                        new ColumnDefinition(GridLength.Auto)
                    },
                    Padding = new Thickness(10d, 6d),
                    ColumnSpacing = 8d
                };

                var nameLabel = new Label();
                // No row is set, so the label stays in row 0.
                Grid.SetColumn(nameLabel, 0);
                // These bindings are paths resolved against each row's BindingContext, so they
                // work only if that object exposes Name and Count.
                nameLabel.SetBinding(Label.TextProperty, nameof(OwnerRow.Name));
                grid.Children.Add(nameLabel);

                var countLabel = new Label();
                Grid.SetColumn(countLabel, 1);
                countLabel.SetBinding(Label.TextProperty, nameof(OwnerRow.Count));
                countLabel.HorizontalTextAlignment = TextAlignment.End;
                grid.Children.Add(countLabel);

                var separator = new BoxView();
                Grid.SetRow(separator, 1);
                Grid.SetColumnSpan(separator, 2);
                separator.HeightRequest = 1d;
                separator.Opacity = 0.06;
                // A dynamic resource lets the separator colour follow later changes to the
                // "SeparatorColor" resource.
                separator.SetDynamicResource(VisualElement.BackgroundColorProperty, "SeparatorColor");
                grid.Children.Add(separator);

                return grid;
            }
        }
    }
}
