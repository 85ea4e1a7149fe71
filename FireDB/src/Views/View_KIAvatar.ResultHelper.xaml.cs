using Microsoft.Maui.Layouts;
using Microsoft.Maui.Platform;


#if __WINDOWS__
using MWin = Microsoft.UI.Xaml;
using MControls = Microsoft.UI.Xaml.Controls;
using MMedia = Microsoft.UI.Xaml.Media;
#endif

namespace FireDB.Views;

public partial class View_KIAvatar : ContentView
{
	private sealed partial class ResultHelper
	{
		private static (string, bool) Ok(string text)
		{
			return (text, true);
		}
	}
}
