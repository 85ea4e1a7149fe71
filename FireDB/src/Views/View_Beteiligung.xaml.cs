/*
 * A menu view whose buttons each build a new participation view, hand it the same main page, and
 * push it onto that page through PushView.
 */
namespace FireDB.Views;

public partial class View_Beteiligung : ContentView
{
    /// <summary>
    /// Kept so every button handler can push onto, and pass along, the same main page.
    /// </summary>
    MainPage _mainPage;
    public View_Beteiligung(MainPage mainPage)
    {
        InitializeComponent();
        _mainPage = mainPage;
    }

    /// <summary>
    /// Each click creates a new view instance rather than reusing one.
    /// </summary>
    private void Btn_Einsatzbeteiligung_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Einsatzbeteiligung(_mainPage));
    }
    private void Btn_Dienstbeteiligung_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Dienstbeteiligung(_mainPage));
    }
    private void Btn_JFDienst_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_JFDienst(_mainPage));
    }
    private void Btn_Foerderverein_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Foerderverein(_mainPage));
    }
    private void Btn_Brandschutzerziehung_Clicked(object sender, EventArgs e)
    {
        _mainPage.PushView(new View_Brandschutzerziehung(_mainPage));
    }
}
