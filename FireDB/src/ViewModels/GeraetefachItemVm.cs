using CommunityToolkit.Mvvm.ComponentModel;
using FireDB.PIM;

namespace FireDB.ViewModels;

public partial class GeraetefachItemVm : ObservableObject
{
    // Hauptfelder
    [ObservableProperty] private string name = "";

}
