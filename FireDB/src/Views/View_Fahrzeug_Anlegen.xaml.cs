/*
 * A form for entering a vehicle. It checks that type and identifier are filled, builds a create
 * DTO from the controls and sends it through the injected data store. Results and errors are shown
 * as alerts on the main page. The click handler branches on whether an edit id is set and resets
 * the form after a handled submit.
 */
using Microsoft.Maui.Controls;

using FireDB.Models;
using FireDB.Services;

namespace FireDB.Views;

public partial class View_Fahrzeug_Anlegen : ContentView
{
    private readonly MainPage _mainPage;
    private readonly IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto>
            _storeFahrzeug;

    private string? _editFahrzeugId;          // null = Neu, sonst Edit-Modus

    /// <summary>
    /// The order matters: index 0, "Aktiv", is the one read as active when the DTO is built.
    /// </summary>
    private readonly List<string> _aktivItems = new()
    {
        "Aktiv",
        "Inaktiv"
    };

    public View_Fahrzeug_Anlegen(MainPage mainPage, IDataStoreStringId
        <FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> storeFahrzeug)
    {
        InitializeComponent();
        _mainPage = mainPage;
        _storeFahrzeug = storeFahrzeug;

        Fahrzeug_Aktiv_field.ItemsSource = _aktivItems;
        // Preselecting index 0 makes new vehicles default to active.
        Fahrzeug_Aktiv_field.SelectedIndex = 0;
    }

    private async void BtnFahrzeug_Anlegen_inDB_Clicked(object sender, EventArgs e)
    {
        // Only type and identifier are required; whitespace-only text counts as empty, while plate
        // and inspection date are never checked.
        if (string.IsNullOrWhiteSpace(Fahrzeug_Typ_field.Text) ||
            string.IsNullOrWhiteSpace(Fahrzeug_Kennung_field.Text))
        {
            await _mainPage.DisplayAlert("Fehler", "Fahrzeug-Typ und -Kennung sind Pflichtfelder.", "OK");
            return;
        }

        // Any other index, including -1 when nothing is selected, yields inactive.
        bool fahrzeugAktiv = Fahrzeug_Aktiv_field.SelectedIndex == 0;

        var data = new FahrzeugCreateDto
        {
            fahrzeug_typ = Fahrzeug_Typ_field.Text ?? "",
            fahrzeug_kennzeichen = Fahrzeug_Kennzeichen_field.Text ?? "",
            fahrzeug_kennung = Fahrzeug_Kennung_field.Text ?? "",
            fahrzeug_hu_ablauf = Fahrzeug_HU_Ablauf_field.Date,
            fahrzeug_aktiv = fahrzeugAktiv,
        };

        try
        {
            // A null, empty or whitespace id all take the create path.
            if (string.IsNullOrWhiteSpace(_editFahrzeugId))
            {
                var created = await _storeFahrzeug.CreateAsync(data);
                await _mainPage.DisplayAlert("Erfolg", $"Fahrzeug angelegt (id {created.fahrzeug_typ}).", "OK");
            }
            else
            {
                await _mainPage.DisplayAlert("Hinweis", "Update per API noch nicht implementiert.", "OK");
                _editFahrzeugId = null;
            }

            // This is reached only when no exception was thrown, so on failure the entered values
            // stay in the form for a retry.
            ResetForm();
        }
        catch (HttpRequestException ex)
        {
            // This handler sits before the general Exception catch, so network failures get their
            // own title.
            await _mainPage.DisplayAlert("Netzwerkfehler", ex.Message, "OK");
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }
    /// <summary>
    /// Restores the constructor defaults and clears any edit id.
    /// </summary>
    private void ResetForm()
    {
        Fahrzeug_Typ_field.Text = "";
        Fahrzeug_Kennzeichen_field.Text = "";
        Fahrzeug_Kennung_field.Text = "";
        Fahrzeug_HU_Ablauf_field.Date = DateTime.Today;
        Fahrzeug_Aktiv_field.SelectedIndex = 0;
        _editFahrzeugId = null;
    }
}
