namespace FireDB.Views;

/// <summary>
/// <para>
/// Dokumentation.
/// </para>
/// </summary>
public partial class View_SchutzkleidungOrga : ContentView
{
    /// <summary>
    /// <para>
    /// Realisiert die Eingabe der Daten über die Organisatorischen Schutzkleidung an der Einsatzstelle / im Objekt.
    /// Dabei werden Datensätze vom Typ ¬init¬_SKOrgaEInfo erstellt.
    /// </para>
    /// </summary>
    public View_SchutzkleidungOrga()
    {
        // Must run first in the constructor, because it loads the XAML markup and creates the
        // named controls that any later code in this view would use.
        InitializeComponent();
    }

    private sealed partial class bug
    {
        public bug()
        {
        }
    }
}
