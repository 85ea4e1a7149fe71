/*
 * Second page of a multi-step incident report form. Once an EinsatzberichtFormVM becomes the
 * BindingContext, the page binds the leader field, the report text and the clear-fields command to
 * it. A search popup can load an existing report into that view model. Two overlays fetch
 * participant and PA snapshots for the current Einsatznummer, store them on the view model and
 * show them in popups. The page only raises NextRequested and LastRequested, so whoever subscribes
 * decides where navigation goes.
 */
using FireDB.ViewModels;
using FireDB.Views.Popups;
using System;
using System.Linq;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.Controls;

namespace FireDB.Views.Pane_Einsatzbericht
{
    public partial class Pane_Einsatzbericht_2 : ContentView
    {
        /// <summary>
        /// Raised with this view as sender; if nothing has subscribed, the null-conditional invoke
        /// makes the buttons do nothing.
        /// </summary>
        public event EventHandler? NextRequested;
        public event EventHandler? LastRequested;

        public Pane_Einsatzbericht_2()
        {
            InitializeComponent();

            // VM wird später gesetzt -> BindingContext ist bei Konstruktor-Zeit noch null/falsch.
            BindingContextChanged += (_, _) =>
            {
                // Any other context, including null, skips this step and leaves the controls with
                // the bindings they already had.
                if (BindingContext is not EinsatzberichtFormVM)
                    return;

                // Path bindings resolve against the current BindingContext, so they are applied
                // here, after the view model has arrived, and applied again on each later change
                // to a form view model.
                Einsatzleiter_field.SetBinding(Entry.TextProperty, nameof(EinsatzberichtFormVM.Einsatzleiter), BindingMode.TwoWay);
                EinsatzberichtText_field.SetBinding(Editor.TextProperty, nameof(EinsatzberichtFormVM.Einsatzberichttext), BindingMode.TwoWay);

                BtnEinsatzbericht_FelderLeeren.SetBinding(Button.CommandProperty, nameof(EinsatzberichtFormVM.FelderLeerenCommand));
            };
        }

      

        /// <summary>
        /// Popups and alerts need a Page, and every handler that uses one returns silently when no
        /// hosting page is found.
        /// </summary>
        private Page? GetHostingPage() => UiHost.GetHostPage(this);

        private async void BtnEinsatzberichtSuchePopup_Clicked(object? s, EventArgs e)
        {
            var page = GetHostingPage();
            if (page is null)
                return;

            // Every report is fetched from the data store and awaited before the popup is built,
            // so the popup opens with the full list.
            var popup = new EinsatzberichtSuchePopup(
                await Helpers.ServiceHelper.GetRequiredService<Services.IDataStoreStringId<Models.EinsatzReadDto, Models.EinsatzCreateDto, Models.EinsatzUpdateDto>>()
                .GetAllAsync())
            {
            
                DeleteEinsatzbericht = true
            };
            var result = await page.ShowPopupAsync<Models.EinsatzReadDto>(popup);

            // A null result or a tap outside the popup counts as cancelling, and nothing is
            // loaded.
            if (result is null || result.WasDismissedByTappingOutsideOfPopup)
                return;

            var selected = result.Result;
            if (selected is null)
                return;

            if (BindingContext is EinsatzberichtFormVM vm)
            {
                // The selection is applied to the view model before LoadBerichteAsync is awaited.
                vm.LoadFrom(selected);
                await vm.LoadBerichteAsync();      
            }
               

        }

        private async void BtnEinsatzteilnehmerOverlay_Clicked(object? sender, EventArgs e)
        {
            var page = GetHostingPage();
            if (page is null)
                return;

            if (BindingContext is not EinsatzberichtFormVM vm)
                return;

            // Both API overlays are keyed by Einsatznummer; this one warns the user when it is
            // blank, while the PA overlay returns without a message.
            if (string.IsNullOrWhiteSpace(vm.Einsatznummer))
            {
                await page.DisplayAlert("Hinweis", "Bitte zuerst einen Einsatz auswählen.", "OK");
                return;
            }

            try
            {
                var api = Helpers.ServiceHelper.GetRequiredService<IApiService>();
                // Each API row is copied field by field into a snapshot DTO, and ToList builds the
                // list once so the view model and the popup receive the same instance.
                var snap = (await api.GetEinsatzteilnahmenByNummerAsync(vm.Einsatznummer))
                    .Select(r => new Models.EinsatzberichtTeilnehmerSnapshotDto
                    {
                        mitglied_id = r.mitglied_id,
                        mitglied_vorname = r.mitglied_vorname,
                        mitglied_nachname = r.mitglied_nachname,
                        fahrzeug_id = r.fahrzeug_id,
                        fahrzeug_kennung = r.fahrzeug_kennung,
                        fahrzeug_typ = r.fahrzeug_typ,
                        funktion = r.funktion,
                        pa_getragen = r.pa_getragen
                    })
                    .ToList();

                // Direkt auch im FormVM speichern
                vm.TeilnehmerSnapshot = snap;

                // The popup receives the list that was just stored on the view model.
                var popup = new EinsatzberichtTeilnehmerPopup(snap);
                await page.ShowPopupAsync(popup);
            }
            catch (Exception ex)
            {
                // Failures from resolving the service, from the API call or from showing the popup
                // all end up here and are shown as an alert with the exception message.
                await page.DisplayAlert("Fehler", ex.Message, "OK");
            }
        }

        private async void BtnPaSnapshotOverlay_Clicked(object? sender, EventArgs e)
        {
            if (BindingContext is not EinsatzberichtFormVM vm)
                return;

            if (string.IsNullOrWhiteSpace(vm.Einsatznummer))
                return;

            var page = GetHostingPage();
            if (page is null)
                return;

            try
            {
                var api = Helpers.ServiceHelper.GetRequiredService<IApiService>();
                // A failing API call is caught below and shown as an alert.
                var snap = (await api.GetNutzungPaGeraetByEinsatznummerAsync(vm.Einsatznummer))
                    .Select(r => new Models.EinsatzberichtPaSnapshotDto
                    {
                        mitglied_id = r.mitglied_id,
                        mitglied_vorname = r.mitgliedvorname,
                        mitglied_nachname = r.mitgliednachname,
                        pageraet_id = r.pageraet_id,
                        pa_maske_id = r.pa_maske_id,
                        created_at = r.created_at
                    })
                    .ToList();

                // Unlike the participant overlay, this one stores the list through SetPaSnapshot
                // rather than by assigning a property.
                vm.SetPaSnapshot(snap);

                var popup = new EinsatzberichtPAPopup(snap);
                await page.ShowPopupAsync(popup);
            }
            catch (Exception ex)
            {
                await page.DisplayAlert("Fehler", ex.Message, "OK");
            }
        }

        private void BtnEinsatzbericht_NextPage3_Clicked(object? sender, EventArgs e)
            => NextRequested?.Invoke(this, EventArgs.Empty);

        private void BtnEinsatzbericht_FelderLeeren_Clicked(object? sender, EventArgs e)
        {

        }

        /// <summary>
        /// Mirrors the next-page handler for moving back to the first page.
        /// </summary>
        private void BtnEinsatzbericht_BackPage1_Clicked(object? sender, EventArgs e)
            => LastRequested?.Invoke(this, EventArgs.Empty);
    }
}
