using FELIS.Module;

namespace FireDB.Views;

/// <summary>
/// Ansicht zum Zuweisen von Ausrüstungsgegenständen.
/// </summary>
public partial class View_AusruestungZuweisung : ContentView
{
}
