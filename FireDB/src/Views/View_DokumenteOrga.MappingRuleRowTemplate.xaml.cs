/*
 * Builds one mapping-rule row: a grid whose label, check box and delete button bind to
 * MappingRuleDto properties, with delete clicks sent to the owning view.
 */
using FireDB.Models;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace FireDB.Views
{
	public partial class View_DokumenteOrga : ContentView
	{
		private sealed partial class MappingRuleRowTemplate
		{
			/// <summary>
			/// Must be set before LoadDataTemplate runs, because the delete button's click handler
			/// is read from it.
			/// </summary>
			internal View_DokumenteOrga root = null!;

			internal object LoadDataTemplate()
			{
				// The star column gets the width the two auto columns leave, so long text is cut
				// at its end.
				var grid = new Grid
				{
					ColumnDefinitions =
					{
						new ColumnDefinition(GridLength.Star),
						new ColumnDefinition(GridLength.Auto),
						new ColumnDefinition(GridLength.Auto)
					},
					Padding = new Thickness(6)
				};

				var label = new Label
				{
					LineBreakMode = LineBreakMode.TailTruncation
				};
				label.SetBinding(Label.TextProperty, new Binding(nameof(MappingRuleDto.Display)));
				Grid.SetColumn(label, 0);
				grid.Children.Add(label);

				var editableCheckBox = new CheckBox
				{
					VerticalOptions = LayoutOptions.Center
				};
				Grid.SetColumn(editableCheckBox, 1);
				editableCheckBox.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(MappingRuleDto.Editable)));
				grid.Children.Add(editableCheckBox);

				var deleteButton = new Button
				{
					Text = "Löschen"
				};
				Grid.SetColumn(deleteButton, 2);
				// All rows share one click handler, and each button carries its own row's
				// Placeholder.
				deleteButton.SetBinding(Button.CommandParameterProperty, new Binding(nameof(MappingRuleDto.Placeholder)));
				deleteButton.Clicked += root.BtnMappingDelete_Clicked;
				grid.Children.Add(deleteButton);

				return grid;
			}
		}
	}
}
