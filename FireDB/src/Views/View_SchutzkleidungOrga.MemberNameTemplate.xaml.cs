using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace FireDB.Views;

public partial class View_SchutzkleidungOrga : ContentView
{
    public void ToggleVisibility()
    {
        Debug.WriteLine("this happend");
        // Each panel flips on its own, so exactly one stays visible only if they start in opposite
        // states.
        View_MTF.IsVisible = !View_MTF.IsVisible;
        View_Group.IsVisible = !View_Group.IsVisible;
    }

#if SECOND_COPY
    public View_SchutzkleidungOrga()
    {
        InitializeComponent();
    }
#endif

    private sealed partial class MemberNameTemplate
    {
        /// <summary>
        /// Builds one row per item: a label bound to the item's FullName inside a grid padded 10 on
        /// every side.
        /// </summary>
        internal object LoadDataTemplate()
        {
            Label fullnameLabel = new Label();

            Grid gridTemplate = new Grid
            {
                Padding = 10,
            };

            // HIER: Bindung herstellen!
            fullnameLabel.SetBinding(Label.TextProperty, new Binding("FullName"));

            gridTemplate.Children.Add(fullnameLabel);

            return gridTemplate;
        }
    }
}
