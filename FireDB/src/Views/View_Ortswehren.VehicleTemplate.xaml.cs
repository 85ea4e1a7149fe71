/*
 * Builds the item template for a vehicle list: each item becomes a rounded card bound to an
 * OrtswehrVehicleDto. A fixed-height header row shows the vehicle type on the left and its
 * identifier on the right, and a coloured footer below shows a fixed caption.
 */
using FireDB.Models;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace FireDB.Views;

public partial class View_Ortswehren : ContentView
{
    private static DataTemplate CreateVehicleTemplate()
    {
        // MAUI calls this factory once per item view it creates, so every item gets its own label
        // and grid instances rather than sharing one set.
        return new DataTemplate(() =>
        {
            var typeLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 10, TextColor = Colors.Black,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
            };
            // The static lambda makes this a typed binding, so the item's BindingContext must be
            // an OrtswehrVehicleDto for the text to appear.
            typeLabel.SetBinding(Label.TextProperty, static (OrtswehrVehicleDto veh) => veh.fahrzeug_typ);

            var idLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 10, TextColor = Colors.Black,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.End,
                LineBreakMode = LineBreakMode.TailTruncation,
            };
            // Column 1 is Auto width, so the identifier keeps its natural width and the type label
            // gets the remaining Star space, where long text is cut off at the end.
            Grid.SetColumn(idLabel, 1);
            idLabel.SetBinding(Label.TextProperty, static (OrtswehrVehicleDto veh) => veh.fahrzeug_kennung);

            var footer = new Grid
            {
                BackgroundColor = new Color(1f, 0.16470589f, 0.16470589f),
                Padding = new Thickness(8, 4),
                Children =
                {
                    new Label
                    {
                        Text = "Fahrzeug",
                        FontSize = 10, TextColor = Colors.White,
                        VerticalTextAlignment = TextAlignment.Center,
                    }
                }
            };
            // Row 1 is Star height, so inside the 54-unit card the footer gets 54 − 20 = 34 units.
            Grid.SetRow(footer, 1);

            // The bottom margin of 4 leaves a gap between stacked cards.
            return new Border
            {
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 0, 4),
                StrokeThickness = 0,
                BackgroundColor = Colors.Transparent,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
                Content = new Grid
                {
                    RowDefinitions =
                    {
                        new RowDefinition{ Height = 20 },
                        new RowDefinition{ Height = GridLength.Star }
                    },
                    HeightRequest = 54,
                    Children =
                    {
                        new Grid
                        {
                            // This grid sets no row, so it defaults to row 0, the 20-unit header
                            // band.
                            BackgroundColor = new Color(1f, 0.9490196f, 0f),
                            ColumnDefinitions =
                            {
                                new ColumnDefinition{ Width = GridLength.Star },
                                new ColumnDefinition{ Width = GridLength.Auto }
                            },
                            Children =
                            {
                                typeLabel,
                                idLabel
                            },
                            Padding = new Thickness(8, 0),
                            ColumnSpacing = 6
                        },
                        footer
                    }
                }
            };
        });
    }
}
