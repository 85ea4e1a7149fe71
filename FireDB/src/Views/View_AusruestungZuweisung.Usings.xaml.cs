using FireDB.Converters;
using FireDB.Models;
using FireDB.Services;
using FireDB.Views.Popups;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace FireDB.Views
{
    public partial class View_AusruestungZuweisung : ContentView
    {
    }
}
