/*
 * Builds one list row as a two-row grid: a label bound to a MitgliedListItem's Name sits above a
 * faint one-unit separator line.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Maui.Views;
using FireDB.Views.Popups;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public partial class View_AusruestungZuweisung : ContentView{
	// ──────────────────────────────────────────────────────────────────────────
	// ListItems
	// ──────────────────────────────────────────────────────────────────────────

	private sealed class GridItemTemplateBuilder{
		internal object LoadDataTemplate(){
			var grid = new Grid{
				RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(new GridLength(1d))),
				ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star)),
				Padding = new Thickness(10d, 6d)
			};

			var nameLabel = new Label();
			// The typed lambda binding only resolves when the row's binding context is a
			// MitgliedListItem.
			nameLabel.SetBinding(Label.TextProperty, static (MitgliedListItem item) => item.Name);
			grid.Children.Add(nameLabel);

			var separator = new BoxView{
				HeightRequest = 1d,
				Opacity = 0.06
			};
			// Row 1 is the fixed one-unit row, so the separator never overlaps the auto-sized
			// label row.
			Grid.SetRow(separator, 1);
			Grid.SetColumnSpan(separator, 1);
			// A dynamic resource lets the separator colour follow later changes to SeparatorColor,
			// such as a theme switch.
			separator.SetDynamicResource(VisualElement.BackgroundColorProperty, "SeparatorColor");
			grid.Children.Add(separator);

			return grid;
		}
	}
}
