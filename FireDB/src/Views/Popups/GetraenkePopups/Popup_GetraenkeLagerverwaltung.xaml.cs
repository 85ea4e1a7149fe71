/*
 * Hosts the stock-management view in a popup, passing both stores to
 * View_GetraenkeLagerverwaltung, which replaces the XAML-defined content.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Services.GetraenkeStore;

namespace FireDB.Views.Popups.GetraenkePopups;

public partial class Popup_GetraenkeLagerverwaltung : Popup
{
    public Popup_GetraenkeLagerverwaltung(
        GetraenkeLagerStore lagerStore,
        GetraenkeVerbrauchStore verbrauchStore)
    {
        InitializeComponent();

        Content = new View_GetraenkeLagerverwaltung(lagerStore, verbrauchStore);
    }
}
