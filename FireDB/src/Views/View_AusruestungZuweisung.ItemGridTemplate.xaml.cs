/*
 * Builds in code a row template: a four-column grid whose cells bind to the item's typ,
 * hersteller, modell and groesse properties, with a one-unit separator below spanning all columns.
 * Only the typ cell gets a converter, looked up by key in resources.
 */
using CommunityToolkit.Maui.Alerts;
using System.Runtime.CompilerServices;

namespace FireDB.Views;

public partial class View_AusruestungZuweisung : ContentView
{
    private sealed partial class ItemGridTemplate
    {
        internal object LoadDataTemplate()
        {
            var grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(new GridLength(1)),
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                },
                ColumnSpacing = 8,
                Padding = new Thickness(8, 6),
            };

            // If "TitleCaseDe" is in neither resource set, FindResource returns null, the cast
            // yields null, and typ is shown unconverted.
            grid.Children.Add(CreateCell("typ", 0, FindResource("TitleCaseDe") as IValueConverter));
            grid.Children.Add(CreateCell("hersteller", 1));
            grid.Children.Add(CreateCell("modell", 2));
            grid.Children.Add(CreateCell("groesse", 3));

            var separator = new BoxView
            {
                HeightRequest = 1,
                Opacity = 0.08,
            };
            Grid.SetRow(separator, 1);
            Grid.SetColumnSpan(separator, 4);
            // A dynamic resource, so the separator colour follows later changes to
            // "SeparatorColor".
            separator.SetDynamicResource(VisualElement.BackgroundColorProperty, "SeparatorColor");
            grid.Children.Add(separator);

            return grid;
        }

        private static Label CreateCell(string path, int column, IValueConverter converter = null)
        {
            var label = new Label
            {
                VerticalTextAlignment = TextAlignment.Center,
            };
            Grid.SetColumn(label, column);
            // The path resolves against each row's BindingContext, so every cell shows one
            // property of the bound item.
            label.SetBinding(Label.TextProperty, new Binding(path, converter: converter));
            return label;
        }

        private object FindResource(string key)
        {
            // Resources of root are checked before the application's, so a local entry wins over
            // an application-wide one with the same key.
            if (root is VisualElement element && element.Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
    }
}
