/*
 * Collects the fields of an Einsatz form, checks them and sends them as an EinsatzCreateDto to the
 * injected store. The save handler stops at the first failed check (the number is required, the
 * end must not be before the start, and the postal code must be numeric) and shows an alert
 * through the shared MainPage. ResetForm clears the form only after a save succeeds, so on errors
 * the input stays for another try.
 */
using System;
using System.Net.Http;
using Microsoft.Maui.Controls;
using FireDB.Models;
using FireDB.Services;
namespace FireDB.Views;

public partial class View_Einsatz_Anlegen : ContentView
{
    private MainPage _mainPage;
    private readonly IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto,EinsatzUpdateDto> _storeEinsatz;
    private string _editEinsatzId;

    public View_Einsatz_Anlegen(MainPage mainPage, IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto,EinsatzUpdateDto> storeEinsatz)
    {
        InitializeComponent();
        _mainPage = mainPage;
        _storeEinsatz = storeEinsatz;
    }

    private async void BtnEinsatz_Anlegen_inDB_Clicked(object sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Einsatznummer_field.Text))
        {
            await _mainPage.DisplayAlert("Fehler", "Einsatznummer ist Pflicht.", "OK");
            return;
        }

        // Empty pickers fall back to today and to midnight, so the stored values and the order
        // check below always have a value.
        DateTime start = EinsatzStartDatum_field.Date ?? DateTime.Today;
        DateTime end = EinsatzEndDatum_field.Date ?? DateTime.Today;
        TimeSpan tStart = EinsatzStartUhrzeit_field.Time ?? TimeSpan.Zero;
        TimeSpan tEnd = EinsatzEndUhrzeit_field.Time ?? TimeSpan.Zero;
        DateTime startFull = start.Date + tStart;
        // Equal start and end pass. Start 10 March 14:00 with end 10 March 13:00 gives an end
        // earlier than the start, so the save stops here.
        if ((end.Date + tEnd) < startFull)
        {
            await _mainPage.DisplayAlert("Fehler", "Endzeitpunkt liegt vor dem Start.", "OK");
            return;
        }

        // An empty postal code is sent as 0, while text such as "12a" fails to parse and stops the
        // save.
        int plz = 0;
        if (!string.IsNullOrWhiteSpace(EinsatzortPLZ_field.Text) && !int.TryParse(EinsatzortPLZ_field.Text, out plz))
        {
            await _mainPage.DisplayAlert("Fehler", "Postleitzahl muss eine Zahl sein.", "OK");
            return;
        }

        // Date and time are stored as separate values. Empty text fields and no selected alarm
        // type are sent as "".
        var item = new EinsatzCreateDto
        {
            einsatznummer = Einsatznummer_field.Text ?? "",
            einsatzstartdatum = start,
            einsatzstartuhrzeit = tStart,
            einsatzenddatum = end,
            einsatzenduhrzeit = tEnd,
            einsatzschadenart = Schadenart_field.Text ?? "",
            einsatzstrasse = EinsatzortStrasse_field.Text ?? "",
            einsatzpostleitzahl = plz,
            einsatzort = EinsatzortOrt_field.Text ?? "",
            einsatzalarmart = Alarmierungsart_field.SelectedItem as string ?? "",
            einsatzleiter = Einsatzleiter_field.Text ?? "",
        };

        try
        {
            if (string.IsNullOrWhiteSpace(_editEinsatzId))
            {
                EinsatzReadDto created = await _storeEinsatz.CreateAsync(item);
                // Shows the einsatznummer from the record the store returned.
                await _mainPage.DisplayAlert("Erfolg", $"Einsatz angelegt (id {created.einsatznummer}).", "OK");
            }
            else
            {
                await _mainPage.DisplayAlert("Hinweis", "Update per API noch nicht implementiert.", "OK");
                _editEinsatzId = null;
            }
            ResetForm();
        }
        catch (HttpRequestException ex)
        {
            await _mainPage.DisplayAlert("Netzwerkfehler", ex.Message, "OK");
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }
    /// <summary>
    /// Unlike the midnight fallback in the save, both time pickers are set to the current time of
    /// day. SelectedIndex -1 clears the alarm type selection.
    /// </summary>
    private void ResetForm()
    {
        Einsatznummer_field.Text = "";
        EinsatzStartDatum_field.Date = DateTime.Today;
        EinsatzStartUhrzeit_field.Time = DateTime.Now.TimeOfDay;
        EinsatzEndDatum_field.Date = DateTime.Today;
        EinsatzEndUhrzeit_field.Time = DateTime.Now.TimeOfDay;
        Schadenart_field.Text = "";
        EinsatzortStrasse_field.Text = "";
        EinsatzortPLZ_field.Text = "";
        EinsatzortOrt_field.Text = "";
        Alarmierungsart_field.SelectedIndex = -1;
        Einsatzleiter_field.Text = "";
    }
}
