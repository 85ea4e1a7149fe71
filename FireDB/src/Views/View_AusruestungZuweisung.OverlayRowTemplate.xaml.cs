/*
 * Builds in code the visual tree for one row of the overlay item list: a grid whose first row
 * holds five bound labels and two action buttons, and whose second row holds a thin separator
 * line. Labels bind by property name to the row's binding context, and the buttons forward clicks
 * to handlers on the enclosing view through `root`.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FireDB.Views
{
public partial class View_AusruestungZuweisung : ContentView
{
/// <summary>Row template for the overlay item list (type, manufacturer, model, size, quantity, actions).</summary>
private sealed partial class OverlayRowTemplate
{
/// <summary>
/// Creates a fresh grid and controls on each call, so rows never share elements.
/// </summary>
internal object LoadDataTemplate()
{
var grid = new Grid
{
Padding = new Thickness(10, 6),
ColumnSpacing = 8
};
grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
// The second row is fixed at one unit high and holds only the separator.
grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
// After the two Auto columns are sized, the star columns split the rest 2:2:2:1; with 700 units
// left they get 200, 200, 200 and 100.
grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

var lblTyp = new Label();
// The converter is looked up when the row is built, so Application.Current must be set and hold a
// "TitleCaseDe" resource, or this line throws.
lblTyp.SetBinding(Label.TextProperty, new Binding("typ",
converter: (IValueConverter)Application.Current!.Resources["TitleCaseDe"]));
Grid.SetColumn(lblTyp, 0);
grid.Children.Add(lblTyp);

var lblHerst = new Label();
lblHerst.SetBinding(Label.TextProperty, new Binding("hersteller"));
Grid.SetColumn(lblHerst, 1);
grid.Children.Add(lblHerst);

var lblModell = new Label();
lblModell.SetBinding(Label.TextProperty, new Binding("modell"));
Grid.SetColumn(lblModell, 2);
grid.Children.Add(lblModell);

var lblGr = new Label { HorizontalTextAlignment = TextAlignment.Center };
lblGr.SetBinding(Label.TextProperty, new Binding("groesse"));
Grid.SetColumn(lblGr, 3);
grid.Children.Add(lblGr);

var lblM = new Label { HorizontalTextAlignment = TextAlignment.End, VerticalTextAlignment = TextAlignment.Center };
// A quantity of 3 displays as "x 3".
lblM.SetBinding(Label.TextProperty, new Binding("menge", stringFormat: "x {0}"));
Grid.SetColumn(lblM, 4);
grid.Children.Add(lblM);

var actions = new StackLayout
{
Orientation = StackOrientation.Horizontal,
Spacing = 6,
HorizontalOptions = LayoutOptions.End
};
var btnToPool = new Button
{
Text = "←",
BackgroundColor = Microsoft.Maui.Graphics.Color.Parse("#EEEEEE"),
};
btnToPool.Clicked += root.OverlayToPool_Clicked;

var btnDel = new Button
{
Text = "X",
BackgroundColor = Microsoft.Maui.Graphics.Colors.Tomato,
TextColor = Microsoft.Maui.Graphics.Colors.White
};
btnDel.Clicked += root.OverlayDelete_Clicked;

actions.Children.Add(btnToPool);
actions.Children.Add(btnDel);
Grid.SetColumn(actions, 5);
grid.Children.Add(actions);

var separator = new BoxView
{
HeightRequest = 1,
Opacity = 0.06
};
Grid.SetRow(separator, 1);
// Spanning all six columns draws the separator across the full row width.
Grid.SetColumnSpan(separator, 6);
// A dynamic resource keeps the separator color in step with later changes to "SeparatorColor".
separator.SetDynamicResource(VisualElement.BackgroundColorProperty, "SeparatorColor");
grid.Children.Add(separator);

return grid;
}
}
}
}
