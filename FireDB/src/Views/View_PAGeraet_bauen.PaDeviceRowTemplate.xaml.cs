/*
 * Builds the visual row for one PA device in the search list, entirely in code. The nested
 * template keeps a reference to the owning view, and its LoadDataTemplate creates a four-column
 * grid. The grid's labels bind by name to properties of whatever item becomes the row's binding
 * context. The Pool and Löschen buttons forward their clicks to the owning view's handlers and
 * carry the row's item as their CommandParameter.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using FireDB.Shared;
using FireDB.Views.Popups;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace FireDB.Views;

public partial class View_PAGeraet_bauen : ContentView, IOverlayAware
{
    // ------------------------------------------------------------
    // Zeilenvorlage für ein PA-Gerät in der Suchliste
    // ------------------------------------------------------------
    private sealed class PaDeviceRowTemplate
    {
        /// <summary>
        /// The owning view is used only to attach the two button click handlers, so it must be the
        /// instance whose handlers should receive the row's clicks.
        /// </summary>
        private readonly View_PAGeraet_bauen _root;

        public PaDeviceRowTemplate(View_PAGeraet_bauen root)
        {
            _root = root;
        }

        /// <summary>
        /// Each call builds a fresh grid with no data; text appears only once a binding context
        /// with the bound property names is set.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // Column 0 holds the ID and column 1 (star) gives the details all remaining width.
            // Columns 2 and 3 size to the two buttons.
            var grid = new Grid
            {
                Padding = new Thickness(8),
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 12
            };

            // Geräte-ID
            var idLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center
            };
            idLabel.SetBinding(Label.TextProperty, "pageraet_id");
            // No column is set, so the ID label sits in column 0 by default.
            grid.Children.Add(idLabel);

            // Details
            var details = new VerticalStackLayout { Spacing = 2 };
            Grid.SetColumn(details, 1);

            var barcodeLabel = new Label();
            barcodeLabel.SetBinding(Label.TextProperty, "pageraetbarcode");
            details.Children.Add(barcodeLabel);

            var infoLabel = new Label
            {
                FontSize = 12,
                Opacity = 0.7
            };
            // Placeholders follow the order of the Add calls below: {0} last checker, {1} next
            // check date as day.month.year, {2} site name. Reordering the Add calls swaps what
            // appears where.
            var infoBinding = new MultiBinding
            {
                StringFormat = "{0}  •  Nächster Check: {1:dd.MM.yyyy}  •  Standort: {2}"
            };
            infoBinding.Bindings.Add(new Binding("pag_lastchecker"));
            infoBinding.Bindings.Add(new Binding("pag_nextcheck"));
            infoBinding.Bindings.Add(new Binding("ortswehr_name"));
            infoLabel.SetBinding(Label.TextProperty, infoBinding);
            details.Children.Add(infoLabel);

            var statusRow = new HorizontalStackLayout { Spacing = 8 };

            var statusLabel = new Label { FontAttributes = FontAttributes.Bold };
            statusLabel.SetBinding(Label.TextProperty, "status_text");
            // Both text and colour come from the item, so status_color must convert to a Color.
            statusLabel.SetBinding(Label.TextColorProperty, "status_color");
            statusRow.Children.Add(statusLabel);

            var assignmentLabel = new Label
            {
                FontSize = 12,
                Opacity = 0.8
            };
            assignmentLabel.SetBinding(Label.TextProperty, "zugewiesen_label");
            // The assignment label is hidden unless the item's ShowAssignment is true.
            assignmentLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowAssignment");
            statusRow.Children.Add(assignmentLabel);

            details.Children.Add(statusRow);
            grid.Children.Add(details);

            // Zurück in den Pool
            var poolButton = new Button
            {
                Text = "Pool",
                BackgroundColor = Color.FromArgb("#1565C0"),
                TextColor = Colors.White
            };
            Grid.SetColumn(poolButton, 2);
            poolButton.Clicked += _root.OnPoolPaClicked;
            // The "." binding makes the whole row item the button's CommandParameter, so the
            // shared handler can tell which device was clicked.
            poolButton.SetBinding(Button.CommandParameterProperty, ".");
            grid.Children.Add(poolButton);

            // Löschen
            var deleteButton = new Button
            {
                Text = "Löschen",
                BackgroundColor = Color.FromArgb("#C62828"),
                TextColor = Colors.White
            };
            Grid.SetColumn(deleteButton, 3);
            deleteButton.Clicked += _root.OnDeletePaClicked;
            // Same pattern as the Pool button: the delete handler receives the row item through
            // CommandParameter.
            deleteButton.SetBinding(Button.CommandParameterProperty, ".");
            grid.Children.Add(deleteButton);

            return grid;
        }
    }
}
