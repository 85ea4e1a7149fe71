/*
 * Adds a nested sealed helper class with an empty public constructor to this view.
 */
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public partial class View_Zugriffsberechtigungen : ContentView
{
	private sealed partial class ccr
	{
		public ccr()
		{
		}
	}
}
