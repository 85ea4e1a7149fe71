/*
 * Builds the card template for each OrtswehrListItemVm in the list: a rounded Frame holding a
 * three-column grid with the ortswehr_id pill on the left, the name, address and vehicle list in
 * the middle, and a "⋯" action label on the right. Colors come from dynamic resources, and a
 * DataTrigger on IsSelected swaps the background and border colors. Tapping the row sends the
 * bound item to Row_FocusMap_Tapped. Tapping "⋯" sends it to Row_Action_Tapped.
 */
using FireDB.Models;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace FireDB.Views;

public partial class View_Ortswehren : ContentView
{

    private DataTemplate BuildDataTemplate()
    {
        // The factory runs for every card the list creates, so each card gets its own controls,
        // bindings and Tapped subscriptions, and the bindings read that card's BindingContext.
        return new DataTemplate(() =>
        {
            var rootBorder = new Frame
            {
                Padding = 0,
                Margin = new Thickness(0, 6, 0, 0),
                CornerRadius = 14,
                HasShadow = false
            };
            // Dynamic resources are looked up by key and re-applied when the resource dictionary
            // changes, so cards follow theme switches without being rebuilt.
            rootBorder.SetDynamicResource(Microsoft.Maui.Controls.Frame.BorderColorProperty, "Gray200");
            rootBorder.SetDynamicResource(VisualElement.BackgroundColorProperty, "CardBackgroundColor");

            // Trigger: wenn IsSelected=true → Hervorhebung
            rootBorder.Triggers.Add(new DataTrigger(typeof(Frame))
            {
                Binding = new Binding("IsSelected"),
                Value = "True",
                Setters =
        {
            new Setter { Property = VisualElement.BackgroundColorProperty, Value = new DynamicResource("SecondaryColor") },
            new Setter { Property = Microsoft.Maui.Controls.Frame.BorderColorProperty,             Value = new DynamicResource("PrimaryColor") }
        }
            });

            // Auto–Star–Auto lets the pill and the "⋯" label take only their own width, while the
            // middle column fills whatever is left.
            var grid = new Grid
            {
                Padding = 16,
                ColumnDefinitions =
        {
            new ColumnDefinition { Width = GridLength.Auto },
            new ColumnDefinition { Width = GridLength.Star },
            new ColumnDefinition { Width = GridLength.Auto }
        }
            };

            // Tap auf Row öffnet Karte
            var tapRow = new TapGestureRecognizer();
            // Binding "." makes the CommandParameter the card's whole item, which the Tapped
            // handler receives as the event's Parameter.
            tapRow.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            tapRow.Tapped += Row_FocusMap_Tapped;
            grid.GestureRecognizers.Add(tapRow);

            // ID-Pill
            var idLabel = new Label { FontSize = 12 };
            idLabel.SetBinding(Label.TextProperty, new Binding(nameof(OrtswehrListItemVm.ortswehr_id)));
            var idPill = new Frame
            {
                Padding = new Thickness(6, 2),
                CornerRadius = 8,
                HasShadow = false,
                VerticalOptions = LayoutOptions.Start,
                Content = idLabel
            };
            idPill.SetDynamicResource(VisualElement.BackgroundColorProperty, "Gray100");
            grid.Add(idPill, column: 0);

            // Mitte: Name + Adresse
            var mid = new VerticalStackLayout { Spacing = 6, Margin = new Thickness(12, 0, 0, 0) };
            var nameLabel = new Label { FontSize = 16, FontAttributes = FontAttributes.Bold, VerticalTextAlignment = TextAlignment.Center };
            nameLabel.SetBinding(Label.TextProperty, new Binding(nameof(OrtswehrListItemVm.ortswehr_name)));
            mid.Add(nameLabel);

            // Adresse als FormattedString
            var addrLabel = new Label { FontSize = 12, Opacity = 0.72 };
            var fs = new FormattedString();
            var streetSpan = new Span();
            streetSpan.SetBinding(Span.TextProperty, new Binding(nameof(OrtswehrListItemVm.ortswehr_strasse)));
            fs.Spans.Add(streetSpan);
            // With these literal spans the line reads: ortswehr_strasse, two spaces, ortswehr_plz,
            // one space, ortswehr_ort.
            fs.Spans.Add(new Span { Text = "  " });
            var plzSpan = new Span();
            plzSpan.SetBinding(Span.TextProperty, new Binding(nameof(OrtswehrListItemVm.ortswehr_plz)));
            fs.Spans.Add(plzSpan);
            fs.Spans.Add(new Span { Text = " " });
            var ortSpan = new Span();
            ortSpan.SetBinding(Span.TextProperty, new Binding(nameof(OrtswehrListItemVm.ortswehr_ort)));
            fs.Spans.Add(ortSpan);
            addrLabel.FormattedText = fs;

            mid.Add(addrLabel);

            // Fahrzeuge
            var fzList = new CollectionView
            {
                ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 4 },
                SelectionMode = SelectionMode.None
            };
            // The nested list takes its items from the item's fahrzeuge property. SelectionMode
            // None keeps taps on vehicles from selecting them.
            fzList.SetBinding(ItemsView.ItemsSourceProperty, new Binding(nameof(OrtswehrListItemVm.fahrzeuge)));

            // Each entry in fahrzeuge is bound as an OrtswehrVehicleDto, and only its
            // fahrzeug_kennung is shown.
            fzList.ItemTemplate = new DataTemplate(() =>
            {
                var vLabel = new Label();
                vLabel.SetBinding(Label.TextProperty, new Binding(nameof(OrtswehrVehicleDto.fahrzeug_kennung)));

                return vLabel;
            });

            mid.Add(fzList);


            grid.Add(mid, column: 1);

            // Rechts: Aktionen
            var right = new Label
            {
                Text = "⋯",
                FontSize = 22,
                Opacity = 0.6,
                VerticalTextAlignment = TextAlignment.Start,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };

            var tapMore = new TapGestureRecognizer();
            // This passes the same item parameter as the row tap, but it is routed to
            // Row_Action_Tapped.
            tapMore.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            tapMore.Tapped += Row_Action_Tapped;
            right.GestureRecognizers.Add(tapMore);

            grid.Add(right, column: 2);

            // The grid becomes the Frame's single child, and the Frame is the root view that each
            // card returns.
            rootBorder.Content = grid;
            return rootBorder;
        });
    }
}
