/*
 * Backs a form that creates or updates one Dienst record through a string-keyed data store and
 * reports every outcome in an alert on the main page. The bound properties hold the form values.
 * LoadFrom fills them from a read DTO, and FelderLeeren resets them. The Speichern command
 * validates the input, chooses between update and create, and then stores the id the server
 * returned. DienstId is the shared state: it decides which path a save takes and sets the label of
 * the save button.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FireDB.Models;
using FireDB.Services;
using Microsoft.Maui.Controls;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
namespace FireDB.ViewModels
{
    public partial class DienstFormVM : ObservableObject
    {
        /// <summary>
        /// Used only to show DisplayAlert dialogs, both for validation errors and for server
        /// results.
        /// </summary>
        private readonly MainPage _mainPage;
        private readonly IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto> _store;

        // Zusätzlich: Merkt den aktuelle DienstId
        [ObservableProperty]
        private string dienstId;


        // ===================
        // Properties (2-way binding zur XAML)
        // ===================
        [ObservableProperty] private string dienstnummer = "";
        /// <summary>
        /// Dates default to today and times to TimeSpan.Zero (midnight). LoadFrom's fallbacks and
        /// FelderLeeren use the same defaults, so change all three places together.
        /// </summary>
        [ObservableProperty] private DateTime dienststartdatum = DateTime.Today;
        [ObservableProperty] private TimeSpan dienststartuhrzeit = TimeSpan.Zero;
        [ObservableProperty] private DateTime dienstenddatum = DateTime.Today;
        [ObservableProperty] private TimeSpan dienstenduhrzeit = TimeSpan.Zero;
        [ObservableProperty] private string dienstart = "";
        [ObservableProperty] private string dienstzug = "";
        [ObservableProperty] private string dienstgruppe = "";
        [ObservableProperty] private string dienstleiter = "";
        [ObservableProperty] private string dienstthema = "";

        public DienstFormVM(MainPage mainPage, IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto> store)
        {
            _mainPage = mainPage;
            _store = store;
        }

        /// <summary>
        /// Liefert den aktuellen Button-Text auf Basis von DienstId.
        /// </summary>
        public string SaveButtonText => string.IsNullOrWhiteSpace(DienstId)
        ? "Dienst Anlegen"
        : "Dienst Updaten";

        /// <summary>
        /// SaveButtonText is computed and raises no change event itself. This hook, called by the
        /// toolkit whenever DienstId changes, notifies the binding so the button label switches
        /// between create and update.
        /// </summary>
        partial void OnDienstIdChanged(string value) => OnPropertyChanged(nameof(SaveButtonText));

        /// <summary>
        /// Befüllt alle Properties aus einem vorhandenen DienstReadDto,
        /// setzt dabei auch DienstId und aktualisiert den Button-Text.
        /// </summary>
        public void LoadFrom(DienstReadDto dto)
        {
            // A null dienst_id leaves the form in create mode, so the next save creates a new
            // record instead of updating this one.
            DienstId = dto.dienst_id;
            Dienstnummer = dto.dienstnummer ?? "";
            Dienststartdatum = dto.dienststartdatum ?? DateTime.Today;
            Dienststartuhrzeit = dto.dienststartuhrzeit ?? TimeSpan.Zero;
            Dienstenddatum = dto.dienstenddatum ?? DateTime.Today;
            Dienstenduhrzeit = dto.dienstenduhrzeit ?? TimeSpan.Zero;
            Dienstart = dto.dienstart ?? "";
            Dienstzug = dto.dienstzug ?? "";
            Dienstgruppe = dto.dienstgruppe ?? "";
            Dienstleiter = dto.dienstleiter ?? "";
            Dienstthema = dto.dienstthema ?? "";
        }

        // ===================
        // Commands
        // ===================

        [RelayCommand]
        private async Task SpeichernAsync()
        {
            // Only these two fields are required, and whitespace-only text counts as empty. Dates,
            // times and Dienstnummer are not checked, so an end before the start is still saved.
            if (string.IsNullOrWhiteSpace(Dienstthema) || string.IsNullOrWhiteSpace(Dienstleiter))
            {
                await _mainPage.DisplayAlert("Fehler", "Dienstthema und Dienstleiter sind Pflichtfelder.", "OK");
                return;
            }

            try
            {
                // Versuch: vorhandenen Dienst anhand der ID updaten
                // Falls DienstId leer ist, aber Dienstnummer ausgefüllt, probiere findByDienstnummer
                var dienstId = DienstId;
                // Without an id, an existing record is looked up by Dienstnummer. The whole list
                // is fetched and compared case-insensitively, so "d-12" matches "D-12". With
                // duplicates the first match wins, and with no match dienstId stays null and a new
                // record is created. Only the local variable changes here, not DienstId.
                if (string.IsNullOrWhiteSpace(dienstId) && !string.IsNullOrWhiteSpace(Dienstnummer))
                {
                    var all = await _store.GetAllAsync();
                    dienstId = all?.FirstOrDefault(x => string.Equals(x.dienstnummer, Dienstnummer, StringComparison.OrdinalIgnoreCase))?.dienst_id;
                }

                // Built on every save; the update branch copies its fields so both requests carry
                // identical values.
                var create = new DienstCreateDto
                {
                    dienstnummer = Dienstnummer,
                    dienststartdatum = Dienststartdatum,
                    dienststartuhrzeit = Dienststartuhrzeit,
                    dienstenddatum = Dienstenddatum,
                    dienstenduhrzeit = Dienstenduhrzeit,
                    dienstart = Dienstart,
                    dienstzug = Dienstzug,
                    dienstgruppe = Dienstgruppe,
                    dienstleiter = Dienstleiter,
                    dienstthema = Dienstthema
                };

                if (!string.IsNullOrWhiteSpace(dienstId))
                {
                    // Update
                    var update = new DienstUpdateDto
                    {
                        dienstnummer = create.dienstnummer,
                        dienststartdatum = create.dienststartdatum,
                        dienststartuhrzeit = create.dienststartuhrzeit,
                        dienstenddatum = create.dienstenddatum,
                        dienstenduhrzeit = create.dienstenduhrzeit,
                        dienstart = create.dienstart,
                        dienstzug = create.dienstzug,
                        dienstgruppe = create.dienstgruppe,
                        dienstleiter = create.dienstleiter,
                        dienstthema = create.dienstthema
                    };

                    // Uses the resolved id, which may come from the Dienstnummer lookup rather
                    // than from DienstId.
                    var updated = await _store.UpdateAsync(dienstId, update);
                    if (updated is null)
                    {
                        await _mainPage.DisplayAlert("Fehler", "Der Server hat beim Aktualisieren keinen Datensatz zurückgegeben.", "OK");
                        return;
                    }

                    // Keeps the previous id if the server returns none. After a lookup-based
                    // update this is how DienstId gets set for later saves.
                    DienstId = updated.dienst_id ?? DienstId;
                    var thema2 = updated.dienstthema ?? "(ohne Thema)";
                    // Falls back to today if the server omits the start date, and formats it as
                    // day.month.four-digit year.
                    var datum2 = (updated.dienststartdatum ?? DateTime.Today).ToString("dd.MM.yyyy");
                    await _mainPage.DisplayAlert("Erfolg", $"Geändert: Thema {thema2} am {datum2}", "OK");
                }
                else
                {
                    // Create
                    var created = await _store.CreateAsync(create);
                    if (created is null)
                    {
                        await _mainPage.DisplayAlert("Fehler", "Der Server hat nach dem Anlegen keinen Datensatz zurückgegeben.", "OK");
                        return;
                    }

                    // Storing the new id switches later saves to update and flips the button text,
                    // so pressing save twice does not create duplicates.
                    DienstId = created.dienst_id ?? DienstId;
                    var thema = created.dienstthema ?? "(ohne Thema)";
                    var datum = (created.dienststartdatum ?? DateTime.Today).ToString("dd.MM.yyyy");
                    await _mainPage.DisplayAlert("Erfolg", $"Angelegt: Thema {thema} am {datum}", "OK");
                }
            }
            catch (HttpRequestException ex)
            {
                // Caught before the general handler because it is more specific. The exception
                // message is shown to the user unchanged.
                await _mainPage.DisplayAlert("Netzwerkfehler", ex.Message, "OK");
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
            }
        }


        [RelayCommand]
        private void FelderLeeren()
        {
            // Clearing the id returns the form to create mode and, through OnDienstIdChanged,
            // resets the button label.
            DienstId = null;

            Dienstnummer = "";
            Dienststartdatum = DateTime.Today;
            Dienststartuhrzeit = TimeSpan.Zero;
            Dienstenddatum = DateTime.Today;
            Dienstenduhrzeit = TimeSpan.Zero;
            Dienstart = "";
            Dienstzug = "";
            Dienstgruppe = "";
            Dienstleiter = "";
            Dienstthema = "";
        }

    }
}
