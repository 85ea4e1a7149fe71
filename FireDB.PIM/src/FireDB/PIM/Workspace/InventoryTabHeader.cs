/*
 * Builds a horizontal tab strip with one Auto-width column per tab name. Each column holds a
 * button above a 3-unit bar, and the bar is coloured only when the tab equals selected. Clicking a
 * tab passes its name to select.
 */
using FireDB.PIM.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using MC = Microsoft.Maui.Controls;

namespace FireDB.PIM.Workspace;

public sealed class InventoryTabHeader : MC.Grid
{
    public InventoryTabHeader(IEnumerable<string> tabs, string selected, Action<string> select)
    {
        ColumnSpacing = 0; BackgroundColor = Colors.White; int index=0;
        foreach (var tab in tabs)
        {
            ColumnDefinitions.Add(new MC.ColumnDefinition(GridLength.Auto));
            var active = tab == selected;
            var button = new MC.Button { Text=tab, FontAttributes = active ? MC.FontAttributes.Bold : MC.FontAttributes.None, HeightRequest=40, Padding=new Thickness(14,6), CornerRadius=0, BorderWidth=0, BackgroundColor=Colors.White, TextColor=active ? InventoryVisual.Color("PimButtonBlue","#2563EB"):InventoryVisual.Color("PimTextSecondary","#6B7280"), AutomationId="InventoryTab_"+tab };
            button.Clicked += (_,_)=>select(tab);
            // The button fills the Star row, and the fixed 3-unit row below it holds the
            // underline.
            var panel = new MC.Grid{RowDefinitions={new MC.RowDefinition(GridLength.Star),new MC.RowDefinition(new GridLength(3))}}; 
			panel.Add(button);
            panel.Add(new MC.BoxView{Color = active ? InventoryVisual.Color("PimButtonBlue","#2563EB") : Colors.Transparent},0,1);
            // index++ places the panels left to right in the order the tabs are enumerated.
            MC.Grid.SetColumn(panel,index++); Children.Add(panel);
        }
    }
}
