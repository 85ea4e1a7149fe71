using DocumentFormat.OpenXml.Office2010.Excel;
using DocumentFormat.OpenXml.Office2016.Excel;
using DocumentFormat.OpenXml.Wordprocessing;
using FireDB.Client;
using FireDB.PIM;
using FireDB.Shared;
using Microsoft.Maui.Graphics.Platform;
using System.Runtime.CompilerServices;
#if WINDOWS
using Windows.Networking.Connectivity;
using Windows.Security.Authentication.Web.Core;
#endif

namespace FireDB.Views;

public partial class View_Zugriffsberechtigungen : ContentView
{

}
