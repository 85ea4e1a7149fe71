/*
 * Third step of a report form. Once a matching view model becomes the binding context, the view
 * binds its save and clear buttons to that view model. It lets the user pick an existing operation
 * from a search popup and load it into the form, and it raises an event so the host can go back a
 * step. The search popup and the alerts need a hosting page and return quietly without one.
 */
using CommunityToolkit.Maui.Extensions;
using FireDB.Models;
using FireDB.Services;
using FireDB.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Dispatching;
using FireDB.Helpers;

namespace FireDB.Views.Pane_Einsatzbericht;

public partial class Pane_Einsatzbericht_3 : ContentView
{
    /// <summary>
    /// Raised by the back button; subscribers decide what going back means.
    /// </summary>
    public event EventHandler LastRequested;
    public Pane_Einsatzbericht_3()
    {
        InitializeComponent();

        // The view model arrives after construction, so bindings are attached here. The handler
        // runs on every context change, and setting a binding again replaces the earlier one on
        // that property.
        this.BindingContextChanged += (_, __) =>
        {
            if (this.BindingContext is EinsatzberichtFormVM vm)
            {
                BtnEinsatzbericht_Anlegen_inDB.SetBinding(Button.CommandProperty, nameof(EinsatzberichtFormVM.SpeichernCommand));
                BtnEinsatzbericht_Anlegen_inDB.SetBinding(Button.TextProperty, nameof(EinsatzberichtFormVM.SaveButtonText));

                BtnEinsatzbericht_FelderLeeren.SetBinding(Button.CommandProperty, nameof(EinsatzberichtFormVM.FelderLeerenCommand));
            }
        };
    }

    private Page GetHostingPage() => UiHost.GetHostPage(this);

    private async Task ShowAlertAsync(string title, string message, string accept = "OK")
    {
        var page = GetHostingPage();
        if (page is null)
            return;

        // Dispatches to the UI thread when called from elsewhere, since DisplayAlert must run
        // there.
        if (page.Dispatcher.IsDispatchRequired)
        {
            await page.Dispatcher.DispatchAsync(() => page.DisplayAlert(title, message, accept));
        }
        else
        {
            await page.DisplayAlert(title, message, accept);
        }
    }

    async void BtnEinsatzberichtSuchePopup_Clicked(object sender, EventArgs e)
    {
        var page = GetHostingPage();
        if (page == null) return;

        // All operations are fetched before the popup opens and are handed to it as its list.
        var store = await ServiceHelper.GetRequiredService<IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto>>().GetAllAsync();

        // Popup öffnen und warten auf Schließung
        var result = await page.ShowPopupAsync<EinsatzReadDto>(new Popups.EinsatzberichtSuchePopup(store) { DeleteEinsatzbericht = true });

        // Einsatz aus Popup holen
        if (result is { WasDismissedByTappingOutsideOfPopup: false, Result: EinsatzReadDto einsatzber })
        {
            // Vm holen
            if (this.BindingContext is EinsatzberichtFormVM vm)
            {
                // Formular mit Einsatz befüllen + Berichte laden
                vm.LoadFrom(einsatzber);
                // Reached only when the popup returned an EinsatzReadDto and was not dismissed by
                // tapping outside it. The form is filled first, then its reports are loaded.
                await vm.LoadBerichteAsync();
            }
        }
    }

    void BtnEinsatzbericht_BackPage2_Clicked(object? sender, EventArgs e)
    {
        // Does nothing when no handler is subscribed.
        LastRequested?.Invoke(this, EventArgs.Empty);
    }

    void BtnEinsatzbericht_Anlegen_inDB_Clicked(object? sender, EventArgs e)
    {
    }

    void BtnEinsatzbericht_FelderLeeren_Clicked(object sender, EventArgs e)
    {
    }
}
