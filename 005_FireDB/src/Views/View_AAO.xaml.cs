#nullable disable
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using FELIS;
using FELIS.Components;
using FELIS.Models;
using FELIS.Services;
using FELIS.ViewModels.AAOInput;
using FireDB.Client;
using FireDB.Client.Models;
using FireDB.Components;
using FireDB.Shared;
using FireDB.ViewModels;

namespace FireDB.Views;

public partial class View_AAO : ContentView, INotifyPropertyChanged
{
    /// <summary>
    /// Builds the XAML-defined content; the label property and dialog handling come from the other
    /// partial files.
    /// </summary>
    public View_AAO()
    {
        this.InitializeComponent();
    }
}
