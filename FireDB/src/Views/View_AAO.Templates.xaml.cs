/*
 * Builds the AAO matrix row template in code as a four-column grid. The first three columns hold
 * labels bound to a row's scope, damage and time texts, and the last holds a horizontal stack of
 * cells. The row's Cells collection fills that stack, and each cell uses the template from
 * CreateMatrixCellTemplate. Bindings name properties only, so they resolve against whichever row
 * object is the binding context.
 */
using CommunityToolkit.Mvvm.Input;
using FireDB.ViewModels.Aao;

#pragma warning disable XAML0008

using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace FireDB.Views;

/// <summary>
/// Isolierte AAO-Matrix fuer den eigenen Einsatz-AAO-Popup.
/// </summary>
[XamlFilePath("Views\\View_AAO.xaml")]
public partial class View_AAO : ContentView
{
    /// <summary>
    /// Erstellt die Vorlage fuer eine Zeile der AAO-Matrix.
    /// </summary>
    private static DataTemplate CreateMatrixCellTemplate() => new(new NameScopeHolder.DataTemplateFactory().LoadDataTemplate);

    /// <summary>
    /// The factory lambda runs once for each displayed row, so every row gets its own grid and
    /// labels.
    /// </summary>
    private static DataTemplate CreateMatrixRowTemplate()
    {
        return new DataTemplate(() =>
        {
            // The first three columns get a sixth of the width each and the cell column gets half:
            // with 600 units after padding, that is 100, 100, 100 and 300.
            var grid = new Grid
            {
                Padding = new Thickness(10, 8),
                MinimumHeightRequest = 86,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(3, GridUnitType.Star)),
                },
            };

            var scopeLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 13,
            };
            // With no Grid.SetColumn call, this label stays in column 0.
            scopeLabel.SetBinding(Label.TextProperty, nameof(AaoMatrixRowPresentation.ScopeText));
            grid.Children.Add(scopeLabel);

            var damageLabel = new Label
            {
                FontSize = 13,
            };
            Grid.SetColumn(damageLabel, 1);
            damageLabel.SetBinding(Label.TextProperty, nameof(AaoMatrixRowPresentation.DamageText));
            grid.Children.Add(damageLabel);

            var timeLabel = new Label
            {
                FontSize = 13,
            };
            Grid.SetColumn(timeLabel, 2);
            timeLabel.SetBinding(Label.TextProperty, nameof(AaoMatrixRowPresentation.TimeText));
            grid.Children.Add(timeLabel);

            var cellsLayout = new HorizontalStackLayout
            {
                Spacing = 6,
                HorizontalOptions = LayoutOptions.Start,
            };
            Grid.SetColumn(cellsLayout, 3);
            // The path resolves against the row's binding context, the same object that supplies
            // the three texts.
            cellsLayout.SetBinding(BindableLayout.ItemsSourceProperty, nameof(AaoMatrixRowPresentation.Cells));
            BindableLayout.SetItemTemplate(cellsLayout, CreateMatrixCellTemplate());
            grid.Children.Add(cellsLayout);

            return grid;
        });
    }
}
