/*
 * MAUI content view that loads its XAML layout and keeps the given main page.
 */
using Microsoft.Maui.Controls;
namespace FireDB.Views;

public partial class View_Foerderverein : ContentView
{
	private readonly MainPage _mainPage;

	public View_Foerderverein(MainPage mainPage)
	{
		InitializeComponent();
		_mainPage = mainPage;
	}
}
