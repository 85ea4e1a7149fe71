namespace FireDB.Views;

/// <summary>
/// Interaction logic for View_Alarmanlage.xaml
/// </summary>
public partial class View_Alarmanlage : ContentView
{
    private readonly MainPage _mainPage;

    /// <summary>
    /// InitializeComponent must run first so the XAML-defined content exists before use.
    /// </summary>
    public View_Alarmanlage(MainPage mainPage)
    {
        InitializeComponent();
        _mainPage = mainPage;
    }
}
