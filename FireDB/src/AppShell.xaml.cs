/*
 * Shell root that loads its XAML and hides the navigation bar.
 */
namespace FireDB;

public partial class AppShell : Microsoft.Maui.Controls.Shell
{
    public AppShell()
    {
        InitializeComponent();
        Microsoft.Maui.Controls.NavigationPage.SetHasNavigationBar(this, false);
    }
}
