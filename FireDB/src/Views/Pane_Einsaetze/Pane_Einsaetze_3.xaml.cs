/*
 * Serves as the third pane of a form for an Einsatz record. When an EinsatzFormVM becomes the
 * binding context, it binds the save and clear buttons to that view model's commands. It lets the
 * user pick an existing record from a search popup and load it into the view model, and it raises
 * LastRequested so the host can step back a pane.
 */
using CommunityToolkit.Maui.Extensions;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Services;
using FireDB.ViewModels;
using FireDB.Views.Popups;
using Microsoft.Maui.Controls;


namespace FireDB.Views.Pane_Einsaetze;

public partial class Pane_Einsaetze_3 : ContentView
{ 
        public event EventHandler? LastRequested;


        public Pane_Einsaetze_3()
        {
            InitializeComponent();

            // Bindings are set only when the new context is an EinsatzFormVM; they resolve against
            // the binding context, so the button text follows SaveButtonText.
            BindingContextChanged += (_, __) =>
            {
                if (BindingContext is EinsatzFormVM vm)
                {
                    BtnEinsatz_Anlegen_inDB.SetBinding(Button.CommandProperty, nameof(EinsatzFormVM.SpeichernCommand));
                    BtnEinsatz_Anlegen_inDB.SetBinding(Button.TextProperty, nameof(EinsatzFormVM.SaveButtonText));

                    BtnEinsatz_FelderLeeren.SetBinding(Button.CommandProperty, nameof(EinsatzFormVM.FelderLeerenCommand));
                }
            };
        }

        Page GetHostingPage()
        => UiHost.GetHostPage(this);

        /// <summary>
        /// Returns silently without a hosting page; otherwise shows the alert on the page's
        /// dispatcher when called off the UI thread.
        /// </summary>
        async Task ShowAlertAsync(string title, string message, string accept = "OK")
        {

            var page = GetHostingPage();
            if (page is null) return;

            if (page.Dispatcher.IsDispatchRequired)
                await page.Dispatcher.DispatchAsync(() => page.DisplayAlert(title, message, accept));
            else
                await page.DisplayAlert(title, message, accept);
        }



        private async void BtnEinsatzSuchePopup_Clicked(object sender, EventArgs e)
        {
            var page = GetHostingPage();
            if (page is null) return;

            // 1) Service & Daten holen
            var ioSvc = ServiceHelper.GetRequiredService<IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto>>();
            // Every record is fetched before the popup opens; ToList gives the popup a fixed list.
            IReadOnlyList<EinsatzReadDto> items = (await ioSvc.GetAllAsync()).ToList();

            // 2) Popup Übersicht mit Suche
            var popup = new EinsatzSuchePopup(items);

            var result = await page.ShowPopupAsync<EinsatzReadDto?>(popup);
            // The selection is loaded only when the popup returned a record rather than being
            // dismissed by tapping outside, and only if the pane is bound to the form view model.
            if (!result.WasDismissedByTappingOutsideOfPopup &&
                result.Result is EinsatzReadDto selected &&
                 this.BindingContext is EinsatzFormVM vm)
            {
                vm.LoadFrom(selected);
            }
        }

        /// <summary>
        /// Going back is left to whoever subscribes to LastRequested.
        /// </summary>
        private void BtnEinsatz_BackPage2_Clicked(object sender, EventArgs e)
        {

            // NICHT VM, sondern LastPage aufrufen!
            LastRequested?.Invoke(this, EventArgs.Empty);

        }

        private void BtnEinsatz_Anlegen_inDB_Clicked(object sender, EventArgs e)
        {
            

        }




        private void BtnEinsatz_FelderLeeren_Clicked(object sender, EventArgs e)
        {


        }

}
