namespace FireDB.Views.Pane_Dienste;

/// <summary>
/// The form's middle page: it only moves between the first and the last page; the host view
/// switches the tabs.
/// </summary>
public partial class Pane_Dienste_2 : ContentView
{
    public event EventHandler? NextRequested;
    public event EventHandler? LastRequested;

    public Pane_Dienste_2()
    {
        InitializeComponent();
    }

    private void BtnDienst_BackPage1_Clicked(object sender, EventArgs e)
        => LastRequested?.Invoke(this, EventArgs.Empty);

    private void BtnDienst_NextPage3_Clicked(object sender, EventArgs e)
        => NextRequested?.Invoke(this, EventArgs.Empty);
}
