/*
 * Code-behind whose constructor fills this resource dictionary from its XAML markup.
 */
using Microsoft.Maui.Controls;

namespace FireDB.PIM.Resources.Styles;

public partial class PimStyles : ResourceDictionary
{
    public PimStyles()
    {
        InitializeComponent();
    }
}
