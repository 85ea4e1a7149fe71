/*
 * Turns the catalog label on a clicked button into a lowercase resource key and opens the catalog
 * editor for that key through RunAsync.
 */
namespace FireDB.Views;

public partial class View_AAO : ContentView
{
    private async void Catalog_Clicked(object? sender, EventArgs e)
    {
        // A sender that is not a Button, or has no CommandParameter, falls back to "Katalog",
        // which matches no case below and so throws.
        var area = (sender as Button)?.CommandParameter?.ToString() ?? "Katalog";
        var resource = area switch
        {
            "Schadenarten" => "schadenarten",
            "Zeiträume" => "zeitraeume",
            "Stärke" => "staerken",
            "Qualifikationsprofile" => "qualifikationsprofile",
            "Besondere Einsatzorte" => "einsatzorte",
            "Geltungsbereiche" => "geltungsbereiche",
            _ => throw new InvalidOperationException()
        };
        await RunAsync(() => EditCatalogAsync(resource));
    }
}
