/*
 * Code-behind for a pane of incident entry fields. Once its binding context becomes an
 * EinsatzFormVM, it binds the entries, date and time pickers, alarm picker and clear button to
 * that view model. The search button loads all incident records, shows them in a popup on the
 * hosting page and copies a picked record into the view model. The next button only raises
 * NextRequested for a parent to handle.
 */
namespace FireDB.Views.Pane_Einsaetze;

using CommunityToolkit.Maui.Extensions;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Services;
using FireDB.ViewModels;
using FireDB.Views.Popups;
using Microsoft.Maui.Controls;
using System;

/// <summary>
/// Diese Klasse stellt das erste Pane dar und enthält alle relevanten Eingabefelder für die Einsatzdaten.
/// </summary>
public partial class Pane_Einsaetze_1 : ContentView
{
    /// <summary>
    /// Initialisiert eine neue Instanz von <see cref="Pane_Einsaetze_1"/>.
    /// </summary>
    public Pane_Einsaetze_1()
    {
        InitializeComponent();

        // Bindings are set here rather than directly after InitializeComponent because the context
        // usually arrives after construction. The handler runs on every context change, and any
        // other context type leaves the existing bindings as they are.
        this.BindingContextChanged += (_, __) =>
        {
            if (BindingContext is not EinsatzFormVM)
                return;

            Einsatznummer_field.SetBinding(Entry.TextProperty, "Einsatznummer", BindingMode.TwoWay);
            Schadenart_field.SetBinding(Entry.TextProperty, "Einsatzschadenart", BindingMode.TwoWay);

            EinsatzStartDatum_field.SetBinding(DatePicker.DateProperty, "Einsatzstartdatum", BindingMode.TwoWay);
            EinsatzStartUhrzeit_field.SetBinding(TimePicker.TimeProperty, "Einsatzstartuhrzeit", BindingMode.TwoWay);
            EinsatzEndDatum_field.SetBinding(DatePicker.DateProperty, "Einsatzenddatum", BindingMode.TwoWay);
            EinsatzEndUhrzeit_field.SetBinding(TimePicker.TimeProperty, "Einsatzenduhrzeit", BindingMode.TwoWay);

            EinsatzortStrasse_field.SetBinding(Entry.TextProperty, "Einsatzstrasse", BindingMode.TwoWay);
            EinsatzortPLZ_field.SetBinding(Entry.TextProperty, "Einsatzpostleitzahl", BindingMode.TwoWay);
            EinsatzortOrt_field.SetBinding(Entry.TextProperty, "Einsatzort", BindingMode.TwoWay);
            Einsatzleiter_field.SetBinding(Entry.TextProperty, "Einsatzleiter", BindingMode.TwoWay);

            Alarmierungsart_field.SetBinding(Picker.SelectedItemProperty, "Einsatzalarmart", BindingMode.TwoWay);

            // Clearing the fields comes from the view model's command bound here.
            BtnEinsatz_FelderLeeren.SetBinding(Button.CommandProperty, "FelderLeerenCommand");
        };
    }
    /// <summary>
    /// Can yield null when the pane is not hosted in a page, and the search handler then stops.
    /// </summary>
    Page GetHostingPage() => UiHost.GetHostPage(this);
    /// <summary>Wird ausgelöst, wenn der Benutzer zur nächsten Seite wechseln möchte.</summary>
    public event EventHandler? NextRequested;

    private void BtnEinsatz_NextPage2_Clicked(object sender, EventArgs e)
    {
        NextRequested?.Invoke(this, EventArgs.Empty);
    }
    private async void BtnEinsatzSuchePopup_Clicked(object sender, EventArgs e)
    {
        var popupParent = this.GetHostingPage();
        if (popupParent is null)
            return;

        // Every record is fetched before the popup opens, and the await keeps the UI responsive
        // meanwhile.
        var dataStore = await ServiceHelper.GetRequiredService<IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto>>()
                                           .GetAllAsync();

        var popup = new EinsatzSuchePopup(dataStore);
        var result = await popupParent.ShowPopupAsync<EinsatzReadDto>(popup);

        // A tap outside the popup or a null result leaves the form unchanged.
        if (!result.WasDismissedByTappingOutsideOfPopup && result.Result is not null)
        {
            // The context is read again after the popup closes, so nothing loads if it is no
            // longer the form view model.
            var vm = BindingContext as EinsatzFormVM;
            if (vm is null) return;

            vm.LoadFrom(result.Result);
        }
    }

    private void BtnEinsatz_FelderLeeren_Clicked(object sender, EventArgs e)
    { }
}
