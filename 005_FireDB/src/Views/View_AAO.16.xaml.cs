using CommunityToolkit.Maui.Views;
using FireDB.ViewModels.Aao;
using FireDB.Models;
using FireDB.Models.Controls;
using FireDB.Popups;
using FireDB.Services;
using FireDB.Services.APIService;
using FireDB.ViewModels.Controls;

namespace FireDB.Views;

public partial class View_AAO : Microsoft.Maui.Controls.ContentView
{
}
