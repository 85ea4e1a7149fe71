/*
 * Backs the third pane of the vehicle form, whose buttons open popups that edit parts of the
 * FahrzeugFormVM held in BindingContext. Each popup handler first resolves a hosting page through
 * GetHostingPage, because a ContentView has no page of its own. All except the vehicle search then
 * require a selected vehicle (FahrzeugId) before opening. Compartment and breathing-apparatus
 * results are written into the VM and then saved through its SpeichernCommand, while machinist
 * assignments go straight to a separate store. The vehicle search loads every vehicle and copies
 * the chosen one into the VM, and LastRequested lets the container step back a pane.
 */
namespace FireDB.Views.Pane_Fahrzeuge
{
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;
    using CommunityToolkit.Maui.Extensions;
    using FireDB.Helpers;
    using FireDB.Models;
    using FireDB.Services;
    using FireDB.ViewModels;
    using FireDB.Views.Popups;
    using Microsoft.Maui.Controls;

    public partial class Pane_Fahrzeuge_3 : ContentView
    {
        /// <summary>
        /// Raised by the back button so the containing view can switch to the previous pane; this
        /// view does no navigation itself.
        /// </summary>
        public event EventHandler LastRequested;

        public Pane_Fahrzeuge_3()
        {
            InitializeComponent();

            // WICHTIG: sobald BindingContext da ist, Speichern hart auf das richtige VM hängen
            BindingContextChanged += (_, __) =>
            {
                // The bindings are applied only when the new context is a FahrzeugFormVM; since
                // they use property paths, they resolve against the context the buttons inherit,
                // and each later context change re-applies them.
                if (BindingContext is not FahrzeugFormVM vm)
                    return;

                BtnFahrzeug_Anlegen_inDB.SetBinding(Button.CommandProperty, nameof(FahrzeugFormVM.SpeichernCommand));
                BtnFahrzeug_Anlegen_inDB.SetBinding(Button.TextProperty, nameof(FahrzeugFormVM.SaveButtonText));
                BtnFahrzeug_FelderLeeren.SetBinding(Button.CommandProperty, nameof(FahrzeugFormVM.FelderLeerenCommand));
            };
        }

        /// <summary>
        /// Tries the window's page first, then walks up the parent chain, then falls back to the
        /// first application window that has a page; returns null when none of these yields a page,
        /// and every caller then quietly stops.
        /// </summary>
        private Page GetHostingPage()
        {
            // Bei ContentView ist Page NICHT automatisch verfügbar
            var windowPage = Window?.Page;
            if (windowPage is not null)
                return windowPage;

            Element element = this;
            // Stops at the first Page ancestor, or with null once the root's parent is reached.
            while (element is not null && element is not Page)
                element = element.Parent;

            return element as Page
                   ?? Application.Current?.Windows.FirstOrDefault(w => w?.Page != null)?.Page;
        }

        private async void BtnGeraetefaecherPopup_Clicked(object sender, EventArgs e)
        {
            var page = GetHostingPage();
            if (page is null) return;

            var vm = BindingContext as FahrzeugFormVM;
            if (vm is null) return;

            // Kein Fahrzeug => nichts speichern
            if (string.IsNullOrWhiteSpace(vm.FahrzeugId))
            {
                await page.DisplayAlert("Hinweis", "Bitte zuerst ein Fahrzeug auswählen oder speichern.", "OK");
                return;
            }

            // init aus VM (wir arbeiten auf Listen)
            var list = vm.Geraetefaecher.Select(x => x.Name).ToList();

            var popup = new GeraetefaecherPopup(list);
            var result = await page.ShowPopupAsync<string>(popup);

            // A tap outside the popup or Abbrechen (a null result) cancels it, so the compartment
            // list stays unchanged.
            if (result.WasDismissedByTappingOutsideOfPopup || result.Result is null) return;

            // The popup returns the edited compartments as a JSON string, which the VM parses and
            // applies.
            vm.SetGeraetefaecherFromJson(result.Result);

            // optional direkt speichern, wenn schon ein Fahrzeug geladen ist
            if (vm.SpeichernCommand.CanExecute(null))
                await vm.SpeichernCommand.ExecuteAsync(null);
        }

        private async void BtnMaschinistenPopup_Clicked(object sender, EventArgs e)
        {
            var page = GetHostingPage();
            if (page is null) return;

            var vm = BindingContext as FahrzeugFormVM;
            if (vm is null) return;

            if (string.IsNullOrWhiteSpace(vm.FahrzeugId))
            {
                await page.DisplayAlert("Hinweis", "Bitte zuerst ein Fahrzeug auswählen oder speichern.", "OK");
                return;
            }

            try
            {
                // Both stores are resolved from the service container on each click.
                var store = ServiceHelper.GetRequiredService<QuavivelMemberHttpStore>();
                var maschiStore = ServiceHelper.GetRequiredService<FahrzeugMaschinistenStore>();

                // Alle Mitglieder laden (ID + Name)
                var allMembers = (await store.GetSummariesAsync()).ToList();

                // Aktuelle Maschinisten laden
                var currentIds = await maschiStore.GetIdsAsync(vm.FahrzeugId);

                var popup = new FahrzeugMaschinistenPopup(allMembers, currentIds);

                var res = await page.ShowPopupAsync<FahrzeugMaschinistenResult>(popup);
                // Only a null Result is treated as cancel here, so the stored machinists stay as
                // they were.
                if (res.Result is null)
                    return;

                // speichern
                var finalIds = await maschiStore.ReplaceAsync(vm.FahrzeugId, res.Result.MitgliedIds);

                await page.DisplayAlert("Erfolg", $"Maschinisten eingewiesen: {finalIds.Count}", "OK");
            }
            catch (HttpRequestException hre)
            {
                await page.DisplayAlert("Netzwerkfehler", hre.Message, "OK");
            }
            catch (Exception ex)
            {
                await page.DisplayAlert("Fehler", ex.Message, "OK");
            }
        }

        private async void BtnAtemschutzProFzgPopup_Clicked(object sender, EventArgs e)
        {
            var page = GetHostingPage();
            if (page is null) return;

            var vm = BindingContext as FahrzeugFormVM;
            if (vm is null) return;

            if (string.IsNullOrWhiteSpace(vm.FahrzeugId))
            {
                await page.DisplayAlert("Hinweis", "Bitte zuerst ein Fahrzeug auswählen oder speichern.", "OK");
                return;
            }

            // The four current slot counts are passed in so the popup opens with the vehicle's
            // existing values.
            var popup = new Popup_AtemschutzProFzg(
                vm.PaGeraeteKabinePlaetze,
                vm.PaGeraeteReservePlaetze,
                vm.PaFlaschenPlaetze,
                vm.PaMaskenPlaetze);

            var result = await page.ShowPopupAsync<AtemschutzProFzgResult>(popup);

            if (result.Result is null)
                return;

            // The counts are copied into the VM first so that the following save persists them.
            vm.PaGeraeteKabinePlaetze = result.Result.PaGeraeteKabinePlaetze;
            vm.PaGeraeteReservePlaetze = result.Result.PaGeraeteReservePlaetze;
            vm.PaFlaschenPlaetze = result.Result.PaFlaschenPlaetze;
            vm.PaMaskenPlaetze = result.Result.PaMaskenPlaetze;

            if (vm.SpeichernCommand.CanExecute(null))
                await vm.SpeichernCommand.ExecuteAsync(null);
        }

        private async Task ShowAlertAsync(string title, string message, string accept = "OK")
        {
            var page = GetHostingPage();
            if (page is null) return;

            // Marshals the alert onto the page's dispatcher when called off the UI thread, and
            // shows it directly otherwise.
            if (page.Dispatcher.IsDispatchRequired)
                await page.Dispatcher.DispatchAsync(() => page.DisplayAlert(title, message, accept));
            else
                await page.DisplayAlert(title, message, accept);
        }

        private async void BtnFahrzeugSuchePopup_Clicked(object sender, EventArgs e)
        {

            var page = GetHostingPage();

            if (page is null)
                return;

            try
            {
                var store = ServiceHelper.GetRequiredService<IDataStoreStringId<FahrzeugReadDto,FahrzeugCreateDto,FahrzeugUpdateDto>>();
                // Every vehicle is loaded for the search popup. A store failure is caught below
                // and shown to the user.
                var items = await store.GetAllAsync();

                var popup = new FahrzeugSuchePopup(items);

                var result = await page.ShowPopupAsync<FahrzeugReadDto>(popup);

                // The VM is loaded only for a non-dismissed result that is a FahrzeugReadDto and
                // only if the context is a FahrzeugFormVM; in any other case the selection is
                // dropped.
                if (!result.WasDismissedByTappingOutsideOfPopup && result.Result is FahrzeugReadDto dto)

                    if (BindingContext is FahrzeugFormVM vm)
                        vm.LoadFrom(dto);
            }
            catch (HttpRequestException hre)
            {
                await page.DisplayAlert("Netzwerkfehler", hre.Message, "OK");
            }
            catch (Exception ex)
            {
                await page.DisplayAlert("Fehler", ex.Message, "OK");
            }
        }


        private void BtnFahrzeug_BackPage2_Clicked(object sender, EventArgs e)
        {
            // Does nothing when no one has subscribed.
            LastRequested?.Invoke(this, System.EventArgs.Empty);
        }


        private void BtnFahrzeug_Anlegen_inDB_Clicked(object sender, EventArgs e)
        {
        }

        private void BtnFahrzeug_FelderLeeren_Clicked(object sender, EventArgs e)
        {
        }
    }
}
