/*
 * Shows a list of vehicle records handed in by the caller and closes with either a chosen record
 * or null. Tapping a row opens an action sheet on the hosting page. "Bearbeiten" closes the popup
 * and returns that record. "Löschen" asks for confirmation, deletes the record through the data
 * store by its fahrzeug_id, and on success drops it from the bound list. The store is resolved
 * from the service container in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Maui.Views;
using FireDB.Models;
using FireDB.Services;
using Microsoft.Maui.Controls;

namespace FireDB.Views.Popups {
    public partial class FahrzeugSuchePopup : Popup<FahrzeugReadDto> {
        private readonly IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> _store;
        public ObservableCollection<FahrzeugReadDto> Fahrzeuge { get; } = new ObservableCollection<FahrzeugReadDto>();

        public FahrzeugSuchePopup(IEnumerable<FahrzeugReadDto>? mitglieder = null) {
            InitializeComponent();
            // Binding to the popup itself lets the view bind directly to Fahrzeuge.
            BindingContext = this;

            // DI-Service holen
            _store = Helpers.ServiceHelper.GetRequiredService<IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto>>();

            // Vormerken
            foreach (var m in mitglieder ?? Array.Empty<FahrzeugReadDto>())
                Fahrzeuge.Add(m);
        }

        private void CloseButton_Clicked(object sender, EventArgs e) {
            // Closing with null tells the caller that no record was picked.
            Dispatcher.Dispatch(async () => await CloseAsync(null));
        }
        private async void CollectionView_FahrzeugSuche_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            var selected = e.CurrentSelection?.FirstOrDefault() as FahrzeugReadDto;

            // sofortige Selection-Zurücksetzung → UI bleibt “frei”
            ((CollectionView)sender).SelectedItem = null;

            // The selection reset above raises SelectionChanged again with an empty selection;
            // this check ends that second call.
            if (selected == null)
                return;

            var page = GetHostingPage();
            // Without a hosting page no dialog can be shown, so the tap is ignored.
            if (page == null)
                return;

            var sel = await page.DisplayActionSheet(
                "Aktion wählen",
                "Abbrechen",
                null,
                "Bearbeiten", "Löschen");

            // The sheet returns the tapped button's text, so the cases must match those strings
            // exactly.
            switch (sel) {
                case "Bearbeiten":
                    Dispatcher.Dispatch(async () => await CloseAsync(selected));
                    break;

                case "Löschen":
                    var ok = await page.DisplayAlert(
                        "Löschen?",
                        $"Fahrzeug „{selected.fahrzeug_typ ?? "-"}“ wirklich löschen?",
                        "Ja", "Nein");

                    if (!ok)
                        return;

                    // The row is removed only after the store reports success, so a failed delete
                    // leaves the list unchanged.
                    var okk = await _store.DeleteAsync(selected.fahrzeug_id);
                    if (okk) {
                        // gleich aus der lokalen Liste entfernen
                        Fahrzeuge.Remove(selected);
                        await page.DisplayAlert("Erfolg", "Fahrzeug gelöscht.", "OK");
                    } else {
                        // falls nicht gelöscht (z. B. nicht gefunden)
                        await page.DisplayAlert("Hinweis", "Eintrag nicht gefunden.", "OK");
                    }
                    break;

                default:
                    // „Abbrechen“ → nichts tun
                    break;
            }
        }

        private Page? GetHostingPage() => UiHost.GetHostPage(this);
    }
}
