/*
 * Builds, in code, the visual row for each pool aggregate entry. It is a two-row grid: the first
 * row binds the type, maker with model, size and count of a PoolAggregateRowDto and ends in an
 * image button, and the second row holds a thin separator. LoadDataTemplate gets a converter
 * through FindResource, which searches from root up its parent chain before falling back to
 * application resources. It wires the button to root's PoolAssign_Clicked handler.
 */
using FireDB.Models;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FireDB.Views {
  public partial class View_AusruestungZuweisung : ContentView {
    private sealed partial class BindingScopeState {
      internal object LoadDataTemplate() {
        // Row 1 is a fixed one-unit row matching the separator height. The three star columns
        // share the leftover width 2:3:1, so 600 units left after the two Auto columns and spacing
        // give 200, 300 and 100.
        var grid = new Grid {
          RowDefinitions = new RowDefinitionCollection(new RowDefinition[]{new(GridLength.Auto), new(new GridLength(1))}),
          ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition[]{new(new GridLength(2, GridUnitType.Star)), new(new GridLength(3, GridUnitType.Star)), new(new GridLength(1, GridUnitType.Star)), new(GridLength.Auto), new(GridLength.Auto)}),
          ColumnSpacing = 8d,
          Padding = new Thickness(8, 4),
          MinimumHeightRequest = 24d
        };

        var typLabel = new Label {
          VerticalTextAlignment = TextAlignment.Center,
          FontSize = 14d
        };
        Grid.SetColumn(typLabel, 0);
        // If the key is missing or is not a converter, titleCase is null and the binding shows the
        // raw typ value.
        var titleCase = FindResource("TitleCaseDe") as IValueConverter;
        typLabel.SetBinding(Label.TextProperty, new Binding(nameof(PoolAggregateRowDto.typ), converter: titleCase));
        grid.Children.Add(typLabel);

        // Maker and model sit side by side in the single second column, with model slightly faded.
        var nameStack = new HorizontalStackLayout {
          Spacing = 6d,
          VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(nameStack, 1);

        var herstellerLabel = new Label {
          VerticalTextAlignment = TextAlignment.Center,
          FontSize = 14d
        };
        herstellerLabel.SetBinding(Label.TextProperty, new Binding(nameof(PoolAggregateRowDto.hersteller)));
        nameStack.Children.Add(herstellerLabel);

        var modellLabel = new Label {
          VerticalTextAlignment = TextAlignment.Center,
          FontSize = 14d,
          Opacity = 0.9
        };
        modellLabel.SetBinding(Label.TextProperty, new Binding(nameof(PoolAggregateRowDto.modell)));
        nameStack.Children.Add(modellLabel);
        // Controls given no row default to row 0, so only the separator goes into row 1.
        grid.Children.Add(nameStack);

        var groesseLabel = new Label {
          VerticalTextAlignment = TextAlignment.Center,
          FontSize = 14d
        };
        Grid.SetColumn(groesseLabel, 2);
        groesseLabel.SetBinding(Label.TextProperty, new Binding(nameof(PoolAggregateRowDto.groesse)));
        grid.Children.Add(groesseLabel);

        var anzahlLabel = new Label {
          VerticalTextAlignment = TextAlignment.Center,
          FontSize = 14d,
          HorizontalTextAlignment = TextAlignment.End
        };
        Grid.SetColumn(anzahlLabel, 3);
        anzahlLabel.SetBinding(Label.TextProperty, new Binding(nameof(PoolAggregateRowDto.anzahl)));
        grid.Children.Add(anzahlLabel);

        var assignButton = new ImageButton {
          Source = ImageSource.FromFile("body_psa_full.png"),
          BackgroundColor = Colors.Transparent,
          HeightRequest = 15d
        };
        Grid.SetColumn(assignButton, 4);
        // Each row built from this template subscribes its own button to the same handler on root.
        assignButton.Clicked += root.PoolAssign_Clicked;
        grid.Children.Add(assignButton);

        var separator = new BoxView {
          HeightRequest = 1d,
          Opacity = 0.08
        };
        Grid.SetRow(separator, 1);
        Grid.SetColumnSpan(separator, 5);
        // A dynamic resource keeps the separator colour current if SeparatorColor is replaced at
        // runtime, such as on a theme change.
        separator.SetDynamicResource(VisualElement.BackgroundColorProperty, "SeparatorColor");
        grid.Children.Add(separator);

        return grid;
      }

      /// <summary>
      /// The nearest match wins, so resources on root or an ancestor VisualElement take priority
      /// over application resources. Non-visual elements are passed through without a lookup, and
      /// null is returned when no dictionary holds the key.
      /// </summary>
      object FindResource(string key) {
        Element element = root;
        while (element != null) {
          if (element is VisualElement visual && visual.Resources != null && visual.Resources.TryGetValue(key, out var value))
            return value;
          element = element.Parent;
        }
        if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var appValue))
          return appValue;
        return null;
      }
    }
  }
}
