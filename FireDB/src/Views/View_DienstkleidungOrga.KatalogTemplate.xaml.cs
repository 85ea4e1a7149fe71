/*
 * Builds in code the visual for one catalog row: a grid with three equal columns showing the bound
 * item's Hersteller, Modell and Typ, over a thin separator line. Each label binds by path to
 * whatever BindingContext the row receives. The Typ column optionally passes through a converter
 * looked up at build time from application resources, and the separator colour follows a dynamic
 * resource.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace FireDB.Views
{
    public partial class View_DienstkleidungOrga : ContentView
    {
        private sealed partial class BindingScopeState
        {
            // ── Katalog-Zeile: Hersteller, Modell, Typ ────────────────────────
            internal object LoadDataTemplate()
            {
                // Row 0 sizes to the labels and row 1 is fixed at 1 unit for the separator; the
                // three 3-star columns split the width equally, a third each after the 8-unit
                // spacing.
                var grid = new Grid
                {
                    RowDefinitions =
                    {
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(new GridLength(1))
                    },
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(new GridLength(3, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(3, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(3, GridUnitType.Star))
                    },
                    ColumnSpacing = 8,
                    Padding = new Thickness(8, 4),
                    MinimumHeightRequest = 24
                };

                var herstellerLabel = new Label
                {
                    LineBreakMode = LineBreakMode.TailTruncation,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontSize = 14
                };
                Grid.SetColumn(herstellerLabel, 0);
                // Tail truncation keeps long manufacturer names on one line instead of growing the
                // row.
                herstellerLabel.SetBinding(Label.TextProperty, new Binding("Hersteller"));
                grid.Children.Add(herstellerLabel);

                // Opacity 0.9 dims the model text slightly against the manufacturer.
                var modellLabel = new Label
                {
                    LineBreakMode = LineBreakMode.TailTruncation,
                    Opacity = 0.9,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontSize = 14
                };
                Grid.SetColumn(modellLabel, 1);
                modellLabel.SetBinding(Label.TextProperty, new Binding("Modell"));
                grid.Children.Add(modellLabel);

                // If there is no current Application, the key is missing, or the resource is not
                // an IValueConverter, this stays null and Typ is shown unconverted.
                IValueConverter? titleCaseConverter =
                    Application.Current != null && Application.Current.Resources.TryGetValue("TitleCaseDe", out var converter)
                        ? converter as IValueConverter
                        : null;

                var typLabel = new Label
                {
                    LineBreakMode = LineBreakMode.TailTruncation,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontSize = 14
                };
                Grid.SetColumn(typLabel, 2);
                typLabel.SetBinding(Label.TextProperty, new Binding("Typ", converter: titleCaseConverter));
                grid.Children.Add(typLabel);

                // ── Trennlinie ────────────────────────────────────────────────
                var separator = new BoxView
                {
                    HeightRequest = 1,
                    Opacity = 0.08
                };
                // The separator sits in row 1 and spans all three columns to draw one full-width
                // line.
                Grid.SetRow(separator, 1);
                Grid.SetColumnSpan(separator, 3);
                // As a dynamic resource, the colour updates if SeparatorColor is later replaced in
                // the resources.
                separator.SetDynamicResource(VisualElement.BackgroundColorProperty, "SeparatorColor");
                grid.Children.Add(separator);

                return grid;
            }
        }
    }
}
