using CommunityToolkit.Maui.Views;
using FireDB.ViewModels.Aao;
using FireDB.Models;
using FireDB.Services;

namespace FireDB.Views;

public partial class View_AAO : Microsoft.Maui.Controls.ContentView
{
}
