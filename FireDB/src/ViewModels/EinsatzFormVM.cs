/*
 * Backs an entry form for one Einsatz record and keeps it in step with a string-keyed data store.
 * The observable fields hold the form state: LoadFrom fills them from a read DTO, FelderLeeren
 * resets them, and SpeichernAsync checks two required fields, then sends either an update or a
 * create to the store and reports the outcome in an alert on the main page. EinsatzId is the
 * shared state that decides the path: blank means the record is new, and after every successful
 * save it is set from the store's response, which also switches the save button label.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FireDB.Models;
using FireDB.Services;

namespace FireDB.ViewModels
{
    public partial class EinsatzFormVM : ObservableObject
    {
        #region initialisation

        private readonly MainPage _mainPage;

        /// <summary>
        /// Keyed by string id; reads, creates and updates each use their own DTO type.
        /// </summary>
        private readonly IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> _store;              

        public EinsatzFormVM(MainPage mainPage, IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> store)
        {
            _mainPage = mainPage;
            _store = store;
        }
        #endregion initialisation

        #region Label

        
        /// <summary>
        /// Example: EinsatzId null or "  " gives "Einsatz Anlegen", while any non-blank id gives
        /// "Einsatz Updaten".
        /// </summary>
        public string SaveButtonText => string.IsNullOrWhiteSpace(EinsatzId) ? "Einsatz Anlegen" : "Einsatz Updaten";

        /// <summary>
        /// SaveButtonText is computed and has no generated notification, so this hook raises one
        /// each time EinsatzId changes to keep the bound label current.
        /// </summary>
        partial void OnEinsatzIdChanged(string? value) => OnPropertyChanged(nameof(SaveButtonText));
        
        #endregion Label

        #region Variables

        /// <summary>
        /// Null or blank marks a record not yet saved.
        /// </summary>
        [ObservableProperty] private string? einsatzId;
        [ObservableProperty] private string einsatznummer = "";
        /// <summary>
        /// Date and time are held separately; the defaults mean today at 00:00.
        /// </summary>
        [ObservableProperty] private DateTime einsatzstartdatum = DateTime.Today;
        [ObservableProperty] private TimeSpan einsatzstartuhrzeit = TimeSpan.Zero;
        [ObservableProperty] private DateTime einsatzenddatum = DateTime.Today;
        [ObservableProperty] private TimeSpan einsatzenduhrzeit = TimeSpan.Zero;
        [ObservableProperty] private string einsatzschadenart = "";
        [ObservableProperty] private string einsatzstrasse = "";
        /// <summary>
        /// Nullable so an empty postcode stays null instead of becoming 0.
        /// </summary>
        [ObservableProperty] private int? einsatzpostleitzahl;
        [ObservableProperty] private string einsatzort = "";
        [ObservableProperty] private string einsatzalarmart = "";
        [ObservableProperty] private string einsatzleiter = "";

        #endregion Variables

        #region Load Einsatz

        /// <summary>
        /// Null strings and dates in the DTO become the same defaults FelderLeeren uses, so the
        /// form never holds null text; id and postcode are copied as they are.
        /// </summary>
        public void LoadFrom(EinsatzReadDto dto)
        {
            EinsatzId = dto.einsatz_id;
            Einsatznummer = dto.einsatznummer ?? "";
            Einsatzstartdatum = dto.einsatzstartdatum ?? DateTime.Today;
            Einsatzstartuhrzeit = dto.einsatzstartuhrzeit ?? TimeSpan.Zero;
            Einsatzenddatum = dto.einsatzenddatum ?? DateTime.Today;
            Einsatzenduhrzeit = dto.einsatzenduhrzeit ?? TimeSpan.Zero;
            Einsatzschadenart = dto.einsatzschadenart ?? "";
            Einsatzstrasse = dto.einsatzstrasse ?? "";
            Einsatzpostleitzahl = dto.einsatzpostleitzahl;
            Einsatzort = dto.einsatzort ?? "";
            Einsatzalarmart = dto.einsatzalarmart ?? "";
            Einsatzleiter = dto.einsatzleiter ?? "";
        }

        #endregion Load Einsatz

        #region Save Einsatz Button

        /// <summary>
        /// The toolkit generates a SpeichernCommand from this method for the view to bind.
        /// </summary>
        [RelayCommand]
        private async Task SpeichernAsync()
        {
          // Minimal validate
            if (string.IsNullOrWhiteSpace(Einsatznummer) || string.IsNullOrWhiteSpace(Einsatzleiter))
            {
                // Nothing reaches the store unless both fields contain non-whitespace text.
                await _mainPage.DisplayAlert("Fehler", "Einsatznummer und Einsatzleiter sind Pflichtfelder.", "OK");
                return;
            }
            try
            {
                string? id = EinsatzId;
                if (string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(Einsatznummer))
                {
                    // With no id, the full list is fetched and searched by number ignoring case,
                    // so saving "e-12" when "E-12" already exists updates that record instead of
                    // creating a second one.
                    var all = await _store.GetAllAsync();
                    var byNr = all.FirstOrDefault(x => string.Equals(x.einsatznummer, Einsatznummer, StringComparison.OrdinalIgnoreCase));
                    id = byNr?.einsatz_id;
                }
                // Built on both paths; the update DTO below copies its values field by field.
                var createDto = new EinsatzCreateDto
                {
                    einsatznummer = Einsatznummer,
                    einsatzstartdatum = Einsatzstartdatum,
                    einsatzstartuhrzeit = Einsatzstartuhrzeit,
                    einsatzenddatum = Einsatzenddatum,
                    einsatzenduhrzeit = Einsatzenduhrzeit,
                    einsatzschadenart = Einsatzschadenart,
                    einsatzstrasse = Einsatzstrasse,
                    einsatzpostleitzahl = Einsatzpostleitzahl,
                    einsatzort = Einsatzort,
                    einsatzalarmart = Einsatzalarmart,
                    einsatzleiter = Einsatzleiter
                };
                // A known id, from a loaded record or the number lookup, selects update; otherwise
                // a new record is created.
                if (!string.IsNullOrWhiteSpace(id))
                {
                    var updateDto = new EinsatzUpdateDto
                    {
                        einsatznummer = createDto.einsatznummer,
                        einsatzstartdatum = createDto.einsatzstartdatum,
                        einsatzstartuhrzeit = createDto.einsatzstartuhrzeit,
                        einsatzenddatum = createDto.einsatzenddatum,
                        einsatzenduhrzeit = createDto.einsatzenduhrzeit,
                        einsatzschadenart = createDto.einsatzschadenart,
                        einsatzstrasse = createDto.einsatzstrasse,
                        einsatzpostleitzahl = createDto.einsatzpostleitzahl,
                        einsatzort = createDto.einsatzort,
                        einsatzalarmart = createDto.einsatzalarmart,
                        einsatzleiter = createDto.einsatzleiter
                    };
                    var updated = await _store.UpdateAsync(id, updateDto);

                    // Taking the id from the response means the next save updates this record.
                    EinsatzId = updated.einsatz_id;
                    await _mainPage.DisplayAlert("Erfolg", $"Geändert: Einsatznummer {updated.einsatznummer} {updated.einsatzschadenart}", "OK");
                }
                else
                {
                    var created = await _store.CreateAsync(createDto);

                    // From here on the form counts as an existing record, so a repeated save goes
                    // through UpdateAsync.
                    EinsatzId = created.einsatz_id;
                    await _mainPage.DisplayAlert("Erfolg", $"Angelegt: Einsatznummer {created.einsatznummer} {created.einsatzschadenart}", "OK");
                }
            }
            catch (HttpRequestException ex)
            {
                // HTTP failures get their own title; in both catch blocks the form fields stay as
                // entered, so the user can retry.
                await _mainPage.DisplayAlert("Netzwerkfehler", ex.Message, "OK");
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
            }
        }
        #endregion Save Einsatz Button


        #region Felder Leeren Button
        /// <summary>
        /// Restores the same defaults as the field initializers; clearing EinsatzId also switches
        /// the label back to create.
        /// </summary>
        [RelayCommand]
        private void FelderLeeren()
        {
            EinsatzId = null;
            Einsatznummer = "";
            Einsatzstartdatum = DateTime.Today;
            Einsatzstartuhrzeit = TimeSpan.Zero;
            Einsatzenddatum = DateTime.Today;
            Einsatzenduhrzeit = TimeSpan.Zero;
            Einsatzschadenart = "";
            Einsatzstrasse = "";
            Einsatzpostleitzahl = null;
            Einsatzort = "";
            Einsatzalarmart = "";
            Einsatzleiter = "";
        }
        #endregion Felder Leeren Button
    }
}
