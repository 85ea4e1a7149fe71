using FireDB.Services;
using FireDB.ViewModels.Aao;
using Microsoft.Maui.Controls.Internals;

namespace FireDB.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
#if WINDOWS
[WinRT.GeneratedBindableCustomProperty]
#endif
public partial class View_AAO : ContentView
{
    private sealed partial class NameScopeHolder
    {
        internal sealed partial class DataTemplateFactory
        {
            /// <summary>
            /// Builds a new card tree on every call, so cells share no controls. The bindings set
            /// no source, so each path resolves against the cell's AaoMatrixCellPresentation
            /// binding context.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var border = new Border
                {
                    Padding = new Thickness(7),
                    MinimumWidthRequest = 155
                };
                // Dynamic resources re-read these keys when the app theme changes at runtime.
                border.SetDynamicResource(VisualElement.BackgroundColorProperty, "FullscreenNeutralAlternateBackground");
                border.SetDynamicResource(Border.StrokeProperty, "FullscreenNeutralBorder");
                // This is set on the outer border so screen readers announce the card as one item.
                border.SetBinding(SemanticProperties.DescriptionProperty, nameof(AaoMatrixCellPresentation.AccessibleLabel));

                // The fixed 42 column holds the 38-wide image with 4 to spare. At the minimum
                // width of 155, the padding takes 2 × 7, leaving 141 − 42 = 99 for the text
                // column.
                var grid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(new GridLength(42))
                    },
                    RowDefinitions =
                    {
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto)
                    }
                };

                var vehicleNameLabel = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 13
                };
                vehicleNameLabel.SetBinding(Label.TextProperty, nameof(AaoMatrixCellPresentation.VehicleClearName));
                // With no row set, this label goes in row 0.
                grid.Children.Add(vehicleNameLabel);

                var vehicleTextLabel = new Label { FontSize = 11 };
                Grid.SetRow(vehicleTextLabel, 1);
                vehicleTextLabel.SetBinding(Label.TextProperty, nameof(AaoMatrixCellPresentation.VehicleText));
                grid.Children.Add(vehicleTextLabel);

                var strengthLabel = new Label { FontSize = 13 };
                Grid.SetRow(strengthLabel, 2);
                strengthLabel.SetBinding(Label.TextProperty, nameof(AaoMatrixCellPresentation.Strength));
                grid.Children.Add(strengthLabel);

                var qualificationsLabel = new Label { FontSize = 9 };
                Grid.SetRow(qualificationsLabel, 3);
                qualificationsLabel.SetBinding(Label.TextProperty, nameof(AaoMatrixCellPresentation.Qualifications));
                grid.Children.Add(qualificationsLabel);

                var markerLabel = new Label
                {
                    FontSize = 9,
                    FontAttributes = FontAttributes.Bold
                };
                Grid.SetRow(markerLabel, 4);
                markerLabel.SetBinding(Label.TextProperty, nameof(AaoMatrixCellPresentation.Marker));
                grid.Children.Add(markerLabel);

                var vehicleImage = new Image
                {
                    WidthRequest = 38,
                    HeightRequest = 38,
                    Aspect = Aspect.AspectFit,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetColumn(vehicleImage, 1);
                // The span must equal the five row definitions so the image is centred beside the
                // whole text stack. Add a row and this must grow with it.
                Grid.SetRowSpan(vehicleImage, 5);
                vehicleImage.SetBinding(Image.SourceProperty, nameof(AaoMatrixCellPresentation.VehicleImage));
                grid.Children.Add(vehicleImage);

                border.Content = grid;
                return border;
            }
        }
    }
}
