/*
 * First pane of the report form. When its binding context becomes an EinsatzberichtFormVM, it
 * binds the entry, date, time and picker fields and the clear button one way from that view model.
 * The next button raises NextRequested so a container can move to the following pane. The search
 * button loads all records, shows them in a popup and loads the chosen one into the view model.
 */
using System;
using CommunityToolkit.Maui.Extensions;
using FireDB.Helpers;
using FireDB.Services;
using FireDB.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using FireDB.Views.Popups;
using FireDB.ViewModels;

namespace FireDB.Views.Pane_Einsatzbericht;

public partial class Pane_Einsatzbericht_1 : ContentView
{
    /// <summary>
    /// Carries no data; subscribers only learn that the user asked for the next pane.
    /// </summary>
    public event EventHandler NextRequested;

    public Pane_Einsatzbericht_1()
    {
        InitializeComponent();

        BindingContextChanged += (_, __) =>
        {
            // Any other context type leaves the previous bindings in place.
            if (BindingContext is not EinsatzberichtFormVM vm) return;

            // Bindungen nach dem Setzen des BindingContext herstellen/aktualisieren
            Einsatznummer_field.SetBinding(Entry.TextProperty, nameof(vm.Einsatznummer), BindingMode.OneWay);
            // OneWay means edits in these controls are not written back to the view model through
            // the binding.
            Schadenart_field.SetBinding(Entry.TextProperty, nameof(vm.Einsatzschadenart), BindingMode.OneWay);
            EinsatzStartDatum_field.SetBinding(DatePicker.DateProperty, nameof(vm.Einsatzstartdatum), BindingMode.OneWay);
            EinsatzStartUhrzeit_field.SetBinding(TimePicker.TimeProperty, nameof(vm.Einsatzstartuhrzeit), BindingMode.OneWay);
            EinsatzEndDatum_field.SetBinding(DatePicker.DateProperty, nameof(vm.Einsatzenddatum), BindingMode.OneWay);
            EinsatzEndUhrzeit_field.SetBinding(TimePicker.TimeProperty, nameof(vm.Einsatzenduhrzeit), BindingMode.OneWay);
            EinsatzortStrasse_field.SetBinding(Entry.TextProperty, nameof(vm.Einsatzstrasse), BindingMode.OneWay);
            EinsatzortPLZ_field.SetBinding(Entry.TextProperty, nameof(vm.Einsatzpostleitzahl), BindingMode.OneWay);
            EinsatzortOrt_field.SetBinding(Entry.TextProperty, nameof(vm.Einsatzort), BindingMode.OneWay);
            Alarmierungsart_field.SetBinding(Picker.SelectedItemProperty, nameof(vm.Einsatzalarmart), BindingMode.OneWay);

            BtnEinsatzbericht_FelderLeeren.SetBinding(Button.CommandProperty, nameof(vm.FelderLeerenCommand));
        };
    }
    private Page? GetHostingPage()
    {
        return UiHost.GetHostPage(this);
    }
    private void BtnEinsatzbericht_NextPage2_Clicked(object sender, EventArgs e)
    {
        NextRequested?.Invoke(this, EventArgs.Empty);
    }

    private async void BtnEinsatzberichtSuchePopup_Clicked(object sender, EventArgs e)
    {
        var hostPage = GetHostingPage();
        // Without a hosting page there is nothing to show the popup on, so the click is ignored.
        if (hostPage is null) return;

        // Every record is fetched before the popup opens, and the popup receives the full list.
        var dataStore = await ServiceHelper.GetRequiredService<IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto>>().GetAllAsync();
        var popup = new EinsatzberichtSuchePopup(dataStore)
        {
            DeleteEinsatzbericht = true
        };

        var result = await hostPage.ShowPopupAsync<EinsatzReadDto>(popup);

        // Tapping outside, or any result that is not an EinsatzReadDto (such as null), leaves the
        // form unchanged.
        if (!result.WasDismissedByTappingOutsideOfPopup && result.Result is EinsatzReadDto selectedDto)
        {
            if (BindingContext is EinsatzberichtFormVM vm)
            {
                // WICHTIG: GENAU die gewählte Instanz setzen (kein foo.Id erneut laden!)
                vm.LoadFrom(selectedDto);
                // Runs only after LoadFrom has applied the selected record.
                await vm.LoadBerichteAsync();
            }
        }
    }
    private void BtnEinsatzbericht_FelderLeeren_Clicked(object sender, EventArgs e)
    {
    }
}
