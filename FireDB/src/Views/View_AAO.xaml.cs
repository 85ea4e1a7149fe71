#nullable disable
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using FELIS;
using FireDB.Client;
using FireDB.Shared;
using FireDB.ViewModels;

namespace FireDB.Views;

public partial class View_AAO : ContentView, INotifyPropertyChanged
{
}
