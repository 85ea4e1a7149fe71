/*
 * Backs a form and list of Dienst records. The toolkit turns the marked fields into bindable form
 * properties. LadenAsync replaces the list with what the store returns. NeuAnlegenAsync sends the
 * form values as a create DTO, appends the returned record and resets the form. LöschenAsync drops
 * an entry from the list only when the store reports the delete worked. The list and form state
 * live in this instance, and the injected store is reached only through its async methods.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FireDB.Models;
using FireDB.Services;
using System;
using System.Threading.Tasks;
using System.Collections.ObjectModel;

namespace FireDB.ViewModels
{
    public partial class DienstViewModel : ObservableObject
    {
        private readonly IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto> _storeDienst;
        /// <summary>
        /// The same collection instance is kept for the view model's lifetime, so bound views
        /// follow changes through collection notifications.
        /// </summary>
        public ObservableCollection<DienstReadDto> Dienst { get; } = new();
        [ObservableProperty] private string _editDienstId = null;
        /// <summary>
        /// The toolkit generates a public property from each marked field, e.g. Dienstnummer from
        /// dienstnummer, raising change notifications on set.
        /// </summary>
        [ObservableProperty] private string dienstnummer = "";
        [ObservableProperty] private DateTime dienststartdatum = DateTime.Today;
        [ObservableProperty] private TimeSpan dienststartuhrzeit = TimeSpan.Zero;
        [ObservableProperty] private DateTime dienstenddatum = DateTime.Today;
        [ObservableProperty] private TimeSpan dienstenduhrzeit = TimeSpan.Zero;
        [ObservableProperty] private string dienstthema = "";
        [ObservableProperty] private string dienstart = "";
        [ObservableProperty] private string dienstzug = "";
        [ObservableProperty] private string dienstgruppe = "";
        [ObservableProperty] private string dienstleiter = "";

        public DienstViewModel(IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto> storeDienst)
        {
            _storeDienst = storeDienst;
        }

        [RelayCommand]
        public async Task LadenAsync()
        {
            // Cleared before the await, so the list is empty while loading and stays empty if
            // GetAllAsync throws.
            Dienst.Clear();
            var ds = await _storeDienst.GetAllAsync();
            foreach (var v in ds)
                Dienst.Add(v);
        }

        [RelayCommand]
        public async Task NeuAnlegenAsync()
        {
            var dto = new DienstCreateDto
            {
                dienstnummer = Dienstnummer,
                dienststartdatum = Dienststartdatum,
                dienststartuhrzeit = Dienststartuhrzeit,
                dienstenddatum = Dienstenddatum,
                dienstenduhrzeit = Dienstenduhrzeit,
                dienstthema = Dienstthema,
                dienstart = Dienstart,
                dienstzug = Dienstzug,
                dienstgruppe = Dienstgruppe,
                dienstleiter = Dienstleiter
            };
            // If CreateAsync throws, nothing is added and the form keeps its input.
            var neu = await _storeDienst.CreateAsync(dto);
            // Adds the record the store returns, which carries the dienst_id that LöschenAsync
            // deletes by.
            Dienst.Add(neu);
            Dienstleiter = Dienstnummer = Dienstart = Dienstzug = Dienstthema = Dienstgruppe = Dienstleiter = "";
            // Resets to the same defaults as the field initializers: today's date and midnight.
            Dienststartdatum = Dienstenddatum = DateTime.Today;
            Dienststartuhrzeit = Dienstenduhrzeit = TimeSpan.Zero;
            _editDienstId = null;
        }

        [RelayCommand]
        public async Task LöschenAsync(DienstReadDto d)
        {
            // On a false result the list is left unchanged.
            if (await _storeDienst.DeleteAsync(d.dienst_id))
                Dienst.Remove(d);
        }
    }
}
