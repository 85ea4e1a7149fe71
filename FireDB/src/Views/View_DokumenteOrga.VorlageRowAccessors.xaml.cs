/*
 * Builds the row view for VorlageRow items in code: a two-column grid showing a bold file name and
 * a dimmed info line, plus a delete button that hands the row's Id to a handler on the owning
 * view.
 */
namespace FireDB.Views;

public partial class View_DokumenteOrga : ContentView
{
    private sealed partial class VorlageRowAccessors
    {
        /// <summary>
        /// Must be assigned before LoadDataTemplate runs, since the button's Clicked handler is
        /// read from it; null! only silences the nullable warning.
        /// </summary>
        internal View_DokumenteOrga root = null!;

        internal object LoadDataTemplate()
        {
            // Grid
            Grid grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                Padding = new Thickness(6.0)
            };

            // VerticalStackLayout
            VerticalStackLayout vbox = new VerticalStackLayout { Spacing = 2.0 };

            // VorlageRow.Filename
            Label label = new Label();
            // Bindings resolve against each row's binding context, so every instance shows its own
            // item's values.
            label.SetBinding(Label.TextProperty, nameof(VorlageRow.Filename));
            label.FontAttributes = FontAttributes.Bold;
            vbox.Children.Add(label);

            // VorlageRow.InfoLine
            Label label0 = new Label();
            label0.SetBinding(Label.TextProperty, nameof(VorlageRow.InfoLine));
            label0.FontSize = 12.0;
            label0.Opacity = 0.7;
            vbox.Children.Add(label0);

            grid.Children.Add(vbox);

            // btnDel
            Button btnDel = new Button();
            // Column 1 is Auto-sized, so the button takes its needed width and the Star column
            // gets the rest.
            Grid.SetColumn(btnDel, 1);
            btnDel.Text = "Vorlage löschen";

            // VorlageRow.Id -> CommandParameter
            btnDel.SetBinding(Button.CommandParameterProperty, nameof(VorlageRow.Id));
            // Every row's button shares this handler; the bound CommandParameter is what tells
            // rows apart.
            btnDel.Clicked += root.OnVorlageLoeschenClicked;
            grid.Children.Add(btnDel);

            // Each call builds a fresh grid, so rows never share controls.
            return grid;
        }
    }
}
