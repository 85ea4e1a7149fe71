namespace FireDB
{
    public partial class MainPage : ContentPage
    {
    }
}
