/*
 * Builds a template showing each member's full name in a padded grid.
 */
using CommunityToolkit.Maui.Core.Extensions;
using CommunityToolkit.Mvvm.Input;
using FireDB.PIM;
using FireDB.Shared;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;

namespace FireDB.Views;

public partial class View_DienstkleidungOrga : ContentView
{
	private DataTemplate CreateMemberCellTemplate()
	{
		// The factory runs once per item, so each cell gets its own grid and label.
		return new DataTemplate(() =>
		{
			var outerGrid = new Grid
			{
				Padding = 10
			};

			// Mitgliedsname
			var nameLabel = new Label();
			nameLabel.SetBinding(Label.TextProperty, "FullName");
			outerGrid.Children.Add(nameLabel);

			return outerGrid;
		});
	}
}
