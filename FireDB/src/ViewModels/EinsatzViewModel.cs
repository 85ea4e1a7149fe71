/*
 * Keeps the form fields of one Einsatz record and a bindable list of records that a data store
 * fills and changes. LadenAsync replaces the list with everything the store returns.
 * NeuAnlegenAsync sends the current field values to the store as a create DTO, adds the returned
 * record and clears the form. LöschenAsync asks the store to delete a record by its id.
 * [RelayCommand] turns each method into a bindable command.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FireDB.Models;
using FireDB.Services;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Security.AccessControl;

namespace FireDB.ViewModels
{
    public partial class EinsatzViewModel : ObservableObject
    {
        private readonly IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> _storeEinsatz;
        public ObservableCollection<EinsatzReadDto> Einsatz { get; } = new();

        [ObservableProperty] string? _editEinsatzId;          // null = Neu
        [ObservableProperty] private string einsatznummer = "";
        [ObservableProperty] private DateTime einsatzstartdatum = DateTime.Today;
        [ObservableProperty] private TimeSpan einsatzstartuhrzeit = TimeSpan.Zero;
        [ObservableProperty] private DateTime einsatzenddatum = DateTime.Today;
        [ObservableProperty] private TimeSpan einsatzenduhrzeit = TimeSpan.Zero;
        [ObservableProperty] private string einsatzschadenart = "";
        [ObservableProperty] private string einsatzstrasse = "";
        [ObservableProperty] private int einsatzpostleitzahl;
        [ObservableProperty] private string einsatzort = "";
        [ObservableProperty] private string einsatzalarmart = "";
        [ObservableProperty] private string einsatzleiter = "";

        public EinsatzViewModel(IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> storeEinsatz)
        {
            _storeEinsatz = storeEinsatz;
        }

        /// <summary>
        /// The toolkit drops the Async suffix, so this becomes LadenCommand.
        /// </summary>
        [RelayCommand]
        public async Task LadenAsync()
        {
            // Clearing first means the list holds only this fetch's results, not old entries plus
            // new ones.
            Einsatz.Clear();
            var liste = await _storeEinsatz.GetAllAsync();
            foreach (var c in liste)
                Einsatz.Add(c);
        }
        [RelayCommand]
        public async Task NeuAnlegenAsync()
        {
            var nEinsatz = new EinsatzCreateDto
            {
                einsatznummer = einsatznummer,   
                einsatzstartdatum = einsatzstartdatum,
                einsatzstartuhrzeit = einsatzstartuhrzeit,
                einsatzenddatum = einsatzenddatum,
                einsatzenduhrzeit = einsatzenduhrzeit,
                einsatzschadenart = einsatzschadenart,
                einsatzstrasse = einsatzstrasse,
                einsatzpostleitzahl = einsatzpostleitzahl,
                einsatzort = einsatzort,
                einsatzalarmart = einsatzalarmart,
                einsatzleiter = einsatzleiter
            };
         
            // The record the store returns is added rather than the create DTO, so the list entry
            // carries the einsatz_id that LöschenAsync later deletes by.
            var neu = await _storeEinsatz.CreateAsync(nEinsatz);
            Einsatz.Add(neu);

          // The reset goes through the generated properties so change notifications clear any
          // bound inputs. The reset values match the field initializers.
          Einsatzleiter = Einsatznummer = Einsatzschadenart = Einsatzstrasse = Einsatzort = Einsatzalarmart = "";
          Einsatzstartdatum =  Einsatzenddatum  = DateTime.Today;
            Einsatzstartuhrzeit = Einsatzenduhrzeit = TimeSpan.Zero;
            Einsatzpostleitzahl = 0;
            EditEinsatzId = null;
        }
        [RelayCommand]
        public async Task LöschenAsync(EinsatzReadDto ei)
        {
            // The entry is removed only when DeleteAsync returns true, so a failed delete leaves
            // it in the list.
            if (await _storeEinsatz.DeleteAsync(ei.einsatz_id))
                Einsatz.Remove(ei);
        }
    }
}
