/*
 * Declares a partial MAUI content view containing a nested private sealed partial class with an
 * empty constructor.
 */
using Microsoft.Maui.Controls;

#nullable enable
namespace FireDB.Views
{
  public partial class View_SchutzkleidungOrga : ContentView
  {
    private sealed partial class buf
    {
      public buf()
      {
      }
    }
  }
}
