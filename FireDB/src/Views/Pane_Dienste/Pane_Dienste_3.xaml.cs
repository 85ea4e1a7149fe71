/*
 * Third pane of a form for entering a Dienst. Once its binding context is a DienstFormVM, the save
 * and clear buttons take their commands and the save button's text from that view model. The
 * search button loads every Dienst from the data store, shows the list in a popup, and loads the
 * selected entry into the view model. The back button only raises LastRequested, which the host
 * handles.
 */
using CommunityToolkit.Maui.Extensions;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Services;
using FireDB.ViewModels;
using FireDB.Views.Popups;
using Microsoft.Maui.Dispatching;

namespace FireDB.Views.Pane_Dienste;

public partial class Pane_Dienste_3 : ContentView
{
    public event EventHandler? LastRequested;

    public Pane_Dienste_3()
    {
        InitializeComponent();

        // The bindings are set here rather than in the constructor, so they attach only once a
        // DienstFormVM arrives. Any other binding context leaves the buttons unbound.
        BindingContextChanged += (_, __) =>
        {
            if (BindingContext is not DienstFormVM)
                return;

            BtnDienst_Anlegen_inDB.SetBinding(Button.CommandProperty, "SpeichernCommand");
            BtnDienst_Anlegen_inDB.SetBinding(Button.TextProperty, "SaveButtonText");

            BtnDienst_FelderLeeren.SetBinding(Button.CommandProperty, "FelderLeerenCommand");
        };
    }

    Page? GetHostingPage() => UiHost.GetHostPage(this);

    Task ShowAlertAsync(string title, string message, string accept = "OK")
    {
        var page = GetHostingPage();
        if (page is null) return Task.CompletedTask;

        // When this is called off the UI thread, the alert is dispatched onto it.
        return page.Dispatcher.IsDispatchRequired
            ? page.Dispatcher.DispatchAsync(() => page.DisplayAlert(title, message, accept))
            : page.DisplayAlert(title, message, accept);
    }

    async void BtnDienstSuchePopup_Clicked(object sender, EventArgs e)
    {
        var page = GetHostingPage();
        if (page is null) return;

        // Daten zuerst holen, dann Popup anzeigen (ohne TaskCanceledException beim Popup)
        var ds = ServiceHelper.GetRequiredService<IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto>>();
        var items = await ds.GetAllAsync();

        var popup = new DienstSuchePopup(items);
        var result = await page.ShowPopupAsync<DienstReadDto>(popup);

        // A tap outside the popup or a null result counts as cancel, so the form stays unchanged.
        if (result is { WasDismissedByTappingOutsideOfPopup: false, Result: var selected } && selected is not null)
        {
            if (BindingContext is DienstFormVM vm)
                vm.LoadFrom(selected);
        }
    }

    void BtnDienst_BackPage2_Clicked(object sender, EventArgs e)
    {
        LastRequested?.Invoke(this, EventArgs.Empty);
    }

    void BtnDienst_Anlegen_inDB_Clicked(object? sender, EventArgs e)
    {
        // intentionally empty (Command wird per Binding genutzt)
    }

    void BtnDienst_FelderLeeren_Clicked(object? sender, EventArgs e)
    {
    }
}
