/*
 * Builds in code the visual tree for one operation card: a rounded Border wrapping a two-column,
 * two-row Grid whose labels bind to EinsatzReadDto properties. LoadDataTemplate creates new
 * controls on every call and returns the Border typed as object, so each call yields a separate
 * card whose bindings resolve against whatever BindingContext that card later receives.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using FireDB.Models;

namespace FireDB.Views {
    public partial class View_Einsatzbeteiligung : ContentView {
        private sealed partial class EinsatzCardTemplate {
            internal object LoadDataTemplate() {
                var nummerLabel = new Label { FontAttributes = FontAttributes.Bold };
                nummerLabel.SetBinding(Label.TextProperty, new Binding(nameof(EinsatzReadDto.einsatznummer)));

                var datumLabel = new Label { FontSize = 12 };
                // The format shows day, month and four-digit year separated by dots, with day and
                // month padded to two digits.
                datumLabel.SetBinding(Label.TextProperty, new Binding(nameof(EinsatzReadDto.einsatzstartdatum), stringFormat: "{0:dd.MM.yyyy}"));

                var kopfStack = new VerticalStackLayout();
                kopfStack.Children.Add(nummerLabel);
                kopfStack.Children.Add(datumLabel);

                var schadenartLabel = new Label { FontAttributes = FontAttributes.Bold };
                schadenartLabel.SetBinding(Label.TextProperty, new Binding(nameof(EinsatzReadDto.einsatzschadenart)));

                var strasseLabel = new Label { FontSize = 12, LineBreakMode = LineBreakMode.TailTruncation };
                strasseLabel.SetBinding(Label.TextProperty, new Binding(nameof(EinsatzReadDto.einsatzstrasse)));

                var detailStack = new VerticalStackLayout { Spacing = 2 };
                // Column 1 is the Star column, so the details take the remaining width, while
                // kopfStack stays in row 0, column 0 and is sized to its widest label.
                Grid.SetColumn(detailStack, 1);
                detailStack.Children.Add(schadenartLabel);
                detailStack.Children.Add(strasseLabel);

                var ortLabel = new Label { FontSize = 11, Opacity = 0.7, LineBreakMode = LineBreakMode.TailTruncation };
                // Row 1 spanning both columns gives the place name the card's full width before
                // tail truncation applies.
                Grid.SetRow(ortLabel, 1);
                Grid.SetColumnSpan(ortLabel, 2);
                ortLabel.SetBinding(Label.TextProperty, new Binding(nameof(EinsatzReadDto.einsatzort)));

                var grid = new Grid {
                    ColumnDefinitions = {
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Star)
                    },
                    RowDefinitions = {
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto)
                    },
                    ColumnSpacing = 12
                };
                // Adding order does not set position; the attached Row and Column values do, and
                // no two children share a cell.
                grid.Children.Add(kopfStack);
                grid.Children.Add(detailStack);
                grid.Children.Add(ortLabel);

                var border = new Border {
                    Padding = new Thickness(12),
                    Margin = new Thickness(0, 6),
                    StrokeThickness = 1,
                    BackgroundColor = Colors.PaleVioletRed,
                    StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) },
                    Content = grid
                };
                // Only the stroke follows the app theme, light grey in light mode and dark grey in
                // dark mode, while the background stays PaleVioletRed in both.
                border.SetAppTheme<Brush>(Border.StrokeProperty,
                    new SolidColorBrush(Color.FromArgb("#E5E5E5")),
                    new SolidColorBrush(Color.FromArgb("#3A3A3A")));

                return border;
            }
        }
    }
}
