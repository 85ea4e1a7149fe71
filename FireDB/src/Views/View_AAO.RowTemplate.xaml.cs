/*
 * Builds, in code, the view for one list row: a padded grid whose three equal columns show bound
 * damage, category and time text, and whose auto-sized fourth column holds a horizontal stack
 * filled from the row's Cells collection. Each cell's view comes from another template factory's
 * LoadDataTemplate, and the finished grid is returned for a DataTemplate to use.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace FireDB.Views
{
    public partial class View_AAO
    {
        private sealed partial class NameScopeHolder
        {
            /// <summary>
            /// Returns object so the method fits the DataTemplate constructor's Func&lt;object&gt;;
            /// each call builds a new grid, so rows never share controls, and every binding path
            /// resolves against that row's BindingContext.
            /// </summary>
            internal object LoadDataTemplate()
            {
                // Three equal star columns share the width left after padding and the auto-sized
                // fourth column. With no row definitions, every child sits in one row.
                var rowGrid = new Grid
                {
                    Padding = new Thickness(10, 8),
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    MinimumHeightRequest = 86
                };

                // No Grid.SetColumn call, so this label stays in the default column 0.
                var damageLabel = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 13
                };
                damageLabel.SetBinding(Label.TextProperty, "DamageText");
                rowGrid.Children.Add(damageLabel);

                var categoryLabel = new Label
                {
                    FontSize = 13
                };
                Grid.SetColumn(categoryLabel, 1);
                categoryLabel.SetBinding(Label.TextProperty, "CategoryText");
                rowGrid.Children.Add(categoryLabel);

                var timeLabel = new Label
                {
                    FontSize = 13
                };
                Grid.SetColumn(timeLabel, 2);
                timeLabel.SetBinding(Label.TextProperty, "TimeText");
                rowGrid.Children.Add(timeLabel);

                var cellsLayout = new HorizontalStackLayout
                {
                    Spacing = 6,
                    HorizontalOptions = LayoutOptions.Start
                };
                Grid.SetColumn(cellsLayout, 3);
                cellsLayout.SetBinding(BindableLayout.ItemsSourceProperty, "Cells");
                // The method group is passed rather than called, so each cell item builds its own
                // view.
                BindableLayout.SetItemTemplate(cellsLayout, new DataTemplate(new DataTemplateFactory().LoadDataTemplate));
                rowGrid.Children.Add(cellsLayout);

                return rowGrid;
            }
        }
    }
}
