/*
 * Holds the vehicle list and the input fields of a vehicle form, and uses a string-keyed data
 * store to load, create and delete vehicles. The toolkit generates the bindable properties from
 * the private fields and a command for each async method. LadenAsync replaces the list with
 * everything the store returns. NeuAnlegenAsync builds a create DTO from the current field values,
 * adds the returned record and resets the form. LöschenAsync removes an entry locally only when
 * the store reports success.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FireDB.Client;
using FireDB.Models;
using FireDB.Services;
using System.Collections.ObjectModel;

namespace FireDB.ViewModels
{
    public partial class FahrzeugViewModel : ObservableObject
    {
        public ObservableCollection<FahrzeugReadDto> Fahrzeug { get;  } = new();
        private readonly IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> _storeFahrzeug;
        [ObservableProperty] private string fahrzeug_typ = "";
        [ObservableProperty] private string fahrzeug_kennzeichen = "";
        [ObservableProperty] private string fahrzeug_kennung = "";
        [ObservableProperty] private DateTime fahrzeug_hu_ablauf = DateTime.Today;
        [ObservableProperty] private bool fahrzeug_aktiv = true;

        [ObservableProperty] private string editFahrzeugId = null;

        public FahrzeugViewModel(IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> storeFahrzeug)
        {
            _storeFahrzeug = storeFahrzeug;
        }

        [RelayCommand]
        public async Task LadenAsync()
        {
            Fahrzeug.Clear();
            // The list is cleared first, so repeated loads do not duplicate entries.
            foreach (var c in await _storeFahrzeug.GetAllAsync())
                Fahrzeug.Add(c);
        }

        [RelayCommand]
        public async Task NeuAnlegenAsync()
        {
            // The four *_plaetze counts have no form field and are always sent as zero when
            // creating.
            var dto = new FahrzeugCreateDto
            {
                fahrzeug_typ = this.fahrzeug_typ,
                fahrzeug_kennzeichen = this.fahrzeug_kennzeichen,
                fahrzeug_kennung = this.fahrzeug_kennung,
                fahrzeug_hu_ablauf = this.fahrzeug_hu_ablauf,
                fahrzeug_aktiv = this.fahrzeug_aktiv,
                pa_geraete_kabine_plaetze = 0,
                pa_geraete_reserve_plaetze = 0,
                pa_flaschen_plaetze = 0,
                pa_masken_plaetze = 0,
            };
            var created = await _storeFahrzeug.CreateAsync(dto);
            // The record returned by CreateAsync is added instead of the DTO, so the list shows
            // the data as the store gives it back.
            Fahrzeug.Add(created);
            //clear fields
            this.Fahrzeug_typ = Fahrzeug_kennzeichen = Fahrzeug_kennung = "";
            this.Fahrzeug_hu_ablauf = DateTime.Today;
            this.Fahrzeug_aktiv = true;
            this.EditFahrzeugId = null;
        }

        [RelayCommand]
        public async Task LöschenAsync(FahrzeugReadDto f)
        {
            var ok = await _storeFahrzeug.DeleteAsync(f.fahrzeug_id);
            // When the store reports failure, the entry stays visible, so the list still matches
            // the store.
            if (ok) Fahrzeug.Remove(f);
        }
    }
}
