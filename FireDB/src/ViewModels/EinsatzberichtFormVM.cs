/*
 * Backs an incident report form: it loads an incident's data, merges in any stored report, report
 * text and vehicle selection, and saves them back. LoadFrom fills the fields from an incident and
 * clears all report state. LoadBerichteAsync must run after it, because it matches records by
 * Einsatznummer and does nothing when that is blank. SpeichernAsync validates the form, then
 * creates or updates the text record and then the report record, each found by a case-insensitive
 * Einsatznummer match. EinsatzberichtId is the shared switch between create and update mode and
 * drives the derived UI properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FireDB.Models;
using FireDB.Services;
using System.Collections.ObjectModel;


namespace FireDB.ViewModels
{
    public partial class EinsatzberichtFormVM : ObservableObject
    {
        /// <summary>
        /// Used only to show alert dialogs from the save flow.
        /// </summary>
        private readonly MainPage _mainPage;
        /// <summary>
        /// None of these stores is queried by id here: every lookup fetches all records and filters
        /// by Einsatznummer, ignoring case.
        /// </summary>
        private readonly IDataStoreStringId<EinsatzberichtReadDto, EinsatzberichtCreateDto, EinsatzberichtUpdateDto> _storeBericht;
        private readonly IDataStoreStringId<EinsatzberichtTextReadDto, EinsatzberichtTextCreateDto, EinsatzberichtTextUpdateDto> _storeBerichttext;
        private readonly IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> _storeFahrzeug;

        /// <summary>
        /// Set by LoadFrom and cleared by FelderLeeren; it is not part of any save payload.
        /// </summary>
        [ObservableProperty]
        private string einsatzId;

        /// <summary>
        /// Null or blank means no stored report is known, so a save creates one. It is filled by
        /// LoadBerichteAsync or from the record returned by a save.
        /// </summary>
        [ObservableProperty]
        private string einsatzberichtId;

        /// <summary>
        /// Only a transient selection: its change handler flips the item and sets this back to
        /// null.
        /// </summary>
        [ObservableProperty]
        private EinsatzberichtFahrzeugVm selectedFahrzeug;

        [ObservableProperty]
        private string einsatznummer = "";

        /// <summary>
        /// Date and time of day are kept in separate properties; defaults are today and midnight,
        /// matching FelderLeeren.
        /// </summary>
        [ObservableProperty]
        private DateTime einsatzstartdatum = DateTime.Today;

        [ObservableProperty]
        private TimeSpan einsatzstartuhrzeit = TimeSpan.Zero;

        [ObservableProperty]
        private DateTime einsatzenddatum = DateTime.Today;

        [ObservableProperty]
        private TimeSpan einsatzenduhrzeit = TimeSpan.Zero;

        [ObservableProperty]
        private string einsatzschadenart = "";

        [ObservableProperty]
        private string einsatzstrasse = "";

        /// <summary>
        /// Stays null when unknown and is sent as null in the save payloads.
        /// </summary>
        [ObservableProperty]
        private int? einsatzpostleitzahl;

        [ObservableProperty]
        private string einsatzort = "";

        [ObservableProperty]
        private string einsatzalarmart = "";

        /// <summary>
        /// Saved twice, once in the text store and once inside the report record.
        /// </summary>
        [ObservableProperty]
        private string einsatzberichttext = "";

        [ObservableProperty]
        private string einsatzleiter = "";

        /// <summary>
        /// Snapshot lists are always replaced, never changed in place, because the count
        /// notification only fires when a new list is assigned.
        /// </summary>
        [ObservableProperty]
        private List<EinsatzberichtTeilnehmerSnapshotDto> teilnehmerSnapshot = new();

        [ObservableProperty]
        private List<EinsatzberichtPaSnapshotDto> paSnapshot = new();

        /// <summary>
        /// The three derived properties have no backing fields, so they must be announced here or
        /// bound views keep stale button text and colour.
        /// </summary>
        partial void OnEinsatzberichtIdChanged(string value)
        {
            OnPropertyChanged(nameof(SaveButtonText));
            OnPropertyChanged(nameof(HasEinsatzbericht));
            OnPropertyChanged(nameof(EinsatznummerFieldBackground));
        }

        partial void OnTeilnehmerSnapshotChanged(List<EinsatzberichtTeilnehmerSnapshotDto> value)
        {
            OnPropertyChanged(nameof(TeilnehmerSnapshotCount));
        }

        partial void OnPaSnapshotChanged(List<EinsatzberichtPaSnapshotDto> value)
        {
            OnPropertyChanged(nameof(PaSnapshotCount));
        }

        /// <summary>
        /// Returns at once for the null that the reset below assigns, so the toggle cannot run
        /// twice for one click.
        /// </summary>
        partial void OnSelectedFahrzeugChanged(EinsatzberichtFahrzeugVm value)
        {
            if (value == null)
                return;

            // interpretiert als Toggle
            value.IsSelected = !value.IsSelected;

            // Auswahl zurücksetzen, damit erneutes Klicken denselben Eintrag wieder triggert
            SelectedFahrzeug = null;
        }

        /// <summary>
        /// The vehicle collection starts empty and is filled only by LoadFahrzeugeFromDbAsync.
        /// </summary>
        public EinsatzberichtFormVM(MainPage mainPage, IDataStoreStringId<EinsatzberichtReadDto, EinsatzberichtCreateDto, EinsatzberichtUpdateDto> storeBericht, IDataStoreStringId<EinsatzberichtTextReadDto, EinsatzberichtTextCreateDto, EinsatzberichtTextUpdateDto> storeBerichttext, IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> storeFahrzeug)
        {
            _mainPage = mainPage;
            _storeBericht = storeBericht;
            _storeBerichttext = storeBerichttext;
            _storeFahrzeug = storeFahrzeug;

            EinsatzberichtFahrzeuge = new ObservableCollection<EinsatzberichtFahrzeugVm>();
        }

        /// <summary>
        /// A null list counts as 0.
        /// </summary>
        public int TeilnehmerSnapshotCount => TeilnehmerSnapshot?.Count ?? 0;
        public int PaSnapshotCount => PaSnapshot?.Count ?? 0;

        /// <summary>
        /// Get-only, so views bind to one instance that is cleared and refilled rather than
        /// replaced.
        /// </summary>
        public ObservableCollection<EinsatzberichtFahrzeugVm> EinsatzberichtFahrzeuge { get; }

        public bool HasEinsatzbericht => !string.IsNullOrWhiteSpace(EinsatzberichtId);

        /// <summary>
        /// Picks one of two fixed colours according to HasEinsatzbericht.
        /// </summary>
        public Color EinsatznummerFieldBackground =>
            HasEinsatzbericht
                ? Color.FromArgb("#DFF5E1")
                : Color.FromArgb("#F8D7DA");

        /// <summary>
        /// Uses the same blank check as HasEinsatzbericht, so button text and background always
        /// agree.
        /// </summary>
        public string SaveButtonText =>
            !string.IsNullOrWhiteSpace(EinsatzberichtId)
                ? "Einsatzbericht Updaten"
                : "Einsatzbericht Anlegen";

        /// <summary>
        /// Does the same flip as the SelectedFahrzeug handler, but takes the item as a command
        /// parameter; a null item is ignored.
        /// </summary>
        [RelayCommand]
        private void ToggleFahrzeug(EinsatzberichtFahrzeugVm item)
        {
            if (item == null)
                return;
            item.IsSelected = !item.IsSelected;
        }


        /// <summary>
        /// Null strings become "", null dates become today and null times midnight, while the
        /// postal code keeps its null. A null dto throws NullReferenceException on the first
        /// access.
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

            Einsatzberichttext = "";

            // Assigning null raises the derived-property updates, so the form shows create mode
            // until a stored report is found.
            EinsatzberichtId = null;

            // Snapshots leeren
            TeilnehmerSnapshot = new List<EinsatzberichtTeilnehmerSnapshotDto>();
            PaSnapshot = new List<EinsatzberichtPaSnapshotDto>();
            // Vehicles are emptied here and only return when LoadBerichteAsync runs.
            EinsatzberichtFahrzeuge.Clear();
        }


        /// <summary>
        /// Reloads the vehicles, takes the newest matching report text, then overlays a stored
        /// report's non-empty values and snapshots onto the fields LoadFrom set.
        /// </summary>
        public async Task LoadBerichteAsync()
        {
            // Without an Einsatznummer there is nothing to match, so even the vehicle list stays
            // empty.
            if (string.IsNullOrWhiteSpace(Einsatznummer))
                return;

            // Vehicles must be loaded before ApplySavedFahrzeugSelection below, which can only
            // mark items already in the collection.
            await LoadFahrzeugeFromDbAsync();

            // Einsatzberichttext laden (ohne ID)
            var berichttext = (await _storeBerichttext.GetAllAsync())
                .Where(x => string.Equals(x.einsatznummer, Einsatznummer, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.changed_at ?? x.created_at ?? DateTime.MinValue)
                .FirstOrDefault();

            // The chosen text is the one with the latest changed_at, falling back to created_at,
            // and records with neither sort last. Only non-blank text replaces the field, which
            // otherwise keeps the "" from LoadFrom.
            if (berichttext != null && !string.IsNullOrWhiteSpace(berichttext.bericht_text))
            {
                Einsatzberichttext = berichttext.bericht_text;
            }

            // Einsatzbericht laden (mit Snapshots)
            var bericht = (await _storeBericht.GetAllAsync()).FirstOrDefault(x => string.Equals(x.einsatznummer, Einsatznummer, StringComparison.OrdinalIgnoreCase));

            // Unlike the text lookup, the report is simply the first match in store order. With no
            // match, create mode is set and every vehicle is unmarked.
            if (bericht == null)
            {
                EinsatzberichtId = null;
                ApplySavedFahrzeugSelection(null);
                return;
            }

            // A found id switches the form to update mode.
            EinsatzberichtId = bericht.einsatzbericht_id;

            // Felder aus DB nachziehen
            if (!string.IsNullOrWhiteSpace(bericht.einsatzberichttext)) Einsatzberichttext = bericht.einsatzberichttext;
            // Each stored value overrides the incident's only when it is non-blank or has a value,
            // so empty database columns never erase loaded data.
            if (!string.IsNullOrWhiteSpace(bericht.einsatzleiter)) Einsatzleiter = bericht.einsatzleiter;

            if (bericht.einsatzstartdatum.HasValue) Einsatzstartdatum = bericht.einsatzstartdatum.Value;
            if (bericht.einsatzstartuhrzeit.HasValue) Einsatzstartuhrzeit = bericht.einsatzstartuhrzeit.Value;
            if (bericht.einsatzenddatum.HasValue) Einsatzenddatum = bericht.einsatzenddatum.Value;
            if (bericht.einsatzenduhrzeit.HasValue) Einsatzenduhrzeit = bericht.einsatzenduhrzeit.Value;

            if (!string.IsNullOrWhiteSpace(bericht.einsatzschadenart)) Einsatzschadenart = bericht.einsatzschadenart;
            if (!string.IsNullOrWhiteSpace(bericht.einsatzstrasse)) Einsatzstrasse = bericht.einsatzstrasse;
            // A null stored postal code keeps the incident's value, even if that one is also null.
            if (bericht.einsatzpostleitzahl.HasValue) Einsatzpostleitzahl = bericht.einsatzpostleitzahl;
            if (!string.IsNullOrWhiteSpace(bericht.einsatzort)) Einsatzort = bericht.einsatzort;
            if (!string.IsNullOrWhiteSpace(bericht.einsatzalarmart)) Einsatzalarmart = bericht.einsatzalarmart;

            // Teilnehmer-Snapshot laden
            if (bericht.teilnehmer_snapshot != null && bericht.teilnehmer_snapshot.Any())
            {
                // Each entry is copied into a new DTO, and assigning the new list fires the count
                // update.
                TeilnehmerSnapshot = bericht.teilnehmer_snapshot.Select(x => new EinsatzberichtTeilnehmerSnapshotDto
                {
                    mitglied_id = x.mitglied_id,
                    mitglied_vorname = x.mitglied_vorname,
                    mitglied_nachname = x.mitglied_nachname,
                    fahrzeug_id = x.fahrzeug_id,
                    fahrzeug_kennung = x.fahrzeug_kennung,
                    fahrzeug_typ = x.fahrzeug_typ,
                    funktion = x.funktion,
                    pa_getragen = x.pa_getragen
                }).ToList();
            }
            else
            {
                // A null or empty stored snapshot yields an empty list, not null, so the count
                // shows 0.
                TeilnehmerSnapshot = new List<EinsatzberichtTeilnehmerSnapshotDto>();
            }

            // PA-Snapshot laden
            if (bericht.pa_snapshot != null && bericht.pa_snapshot.Any())
            {
                // PA entries are copied the same way, keeping each entry's created_at.
                PaSnapshot = bericht.pa_snapshot.Select(x => new EinsatzberichtPaSnapshotDto
                {
                    mitglied_id = x.mitglied_id,
                    mitglied_vorname = x.mitglied_vorname,
                    mitglied_nachname = x.mitglied_nachname,
                    pageraet_id = x.pageraet_id,
                    pa_maske_id = x.pa_maske_id,
                    created_at = x.created_at
                }).ToList();
            }
            else
            {
                PaSnapshot = new List<EinsatzberichtPaSnapshotDto>();
            }

            // Gespeicherte Fahrzeug-Auswahl im UI markieren
            ApplySavedFahrzeugSelection(bericht.fahrzeuge_snapshot);
        }


        /// <summary>
        /// Rebuilds the vehicle list from active vehicles only, sorted by type and then by Kennung,
        /// with every row unselected.
        /// </summary>
        private async Task LoadFahrzeugeFromDbAsync()
        {
            var items = await _storeFahrzeug.GetAllAsync();

            var query = items
                .Where(f => f != null)
                .Where(f => f.fahrzeug_aktiv)
                .OrderBy(f => f.fahrzeug_typ)
                .ThenBy(f => f.fahrzeug_kennung);

            // The query is materialised before the collection is cleared.
            var aktiveFahrzeuge = query.ToList();

            EinsatzberichtFahrzeuge.Clear();

            foreach (var f in aktiveFahrzeuge)
            {
                // A null id becomes "" and is skipped, so every row has a non-blank FahrzeugId to
                // match saved selections against.
                var id = f.fahrzeug_id ?? "";
                if (string.IsNullOrWhiteSpace(id))
                    continue;

                EinsatzberichtFahrzeuge.Add(new EinsatzberichtFahrzeugVm(
                    id,
                    f.fahrzeug_typ ?? "",
                    f.fahrzeug_kennung ?? "",
                    false));
            }
        }

        /// <summary>
        /// Matching ignores case: a saved id "lf1" marks a row whose FahrzeugId is "LF1". A null
        /// list gives an empty set, which unmarks every row.
        /// </summary>
        private void ApplySavedFahrzeugSelection(List<string> savedIds)
        {
            var set = (savedIds != null
                ? new HashSet<string>(savedIds.Where(id => !string.IsNullOrWhiteSpace(id)), StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase));

            // Each flag is assigned true or false, so marks left from an earlier state are
            // overwritten.
            foreach (var f in EinsatzberichtFahrzeuge)
                f.IsSelected = set.Contains(f.FahrzeugId);
        }

        /// <summary>
        /// Copies into a new list, so later changes to the caller's sequence do not reach the form;
        /// null gives an empty list.
        /// </summary>
        public void SetTeilnehmerSnapshot(IEnumerable<EinsatzberichtTeilnehmerSnapshotDto> items)
        {
            TeilnehmerSnapshot = items?.ToList() ?? new List<EinsatzberichtTeilnehmerSnapshotDto>();
        }

        public void SetPaSnapshot(IEnumerable<EinsatzberichtPaSnapshotDto> items)
        {
            PaSnapshot = items?.ToList() ?? new List<EinsatzberichtPaSnapshotDto>();
        }


        /// <summary>
        /// Checks the required fields, then saves the text and then the report. Any exception ends
        /// in an alert and is not rethrown.
        /// </summary>
        [RelayCommand]
        private async Task SpeichernAsync()
        {
            // ✅ Validierung
            if (string.IsNullOrWhiteSpace(Einsatznummer) || string.IsNullOrWhiteSpace(Einsatzleiter))
            {
                // The checks run in order and return after the first alert, so the user sees at
                // most one message.
                await _mainPage.DisplayAlert("Fehler", "Einsatznummer und Einsatzleiter sind Pflichtfelder.", "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(Einsatzberichttext))
            {
                await _mainPage.DisplayAlert("Fehler", "Der Einsatzbericht-Text darf nicht leer sein.", "OK");
                return;
            }

            // The text is saved first: if the report save then fails, the text record stays saved.
            try
            {
                // Berichttext speichern
                await SaveBerichtTextAsync();

                // Einsatzbericht speichern
                await SaveEinsatzberichtAsync();
            }
            catch (HttpRequestException ex)
            {
                // The HttpRequestException handler comes before the general one, so network
                // failures get their own alert title.
                await _mainPage.DisplayAlert("Netzwerkfehler", ex.Message, "OK");
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
            }
        }

        /// <summary>
        /// Updates the first text record with the same Einsatznummer. It creates a new one when
        /// there is none or when the match has a blank id.
        /// </summary>
        private async Task SaveBerichtTextAsync()
        {
            // Returns without saving anything when the number is blank.
            if (string.IsNullOrWhiteSpace(Einsatznummer)) return;

            var all = await _storeBerichttext.GetAllAsync();
            var existing = all.FirstOrDefault(x => string.Equals(x.einsatznummer, Einsatznummer, StringComparison.OrdinalIgnoreCase));

            if (existing == null || string.IsNullOrWhiteSpace(existing.einsatzberichttext_id))
            {
                var create = new EinsatzberichtTextCreateDto
                {
                    einsatznummer = Einsatznummer,
                    bericht_text = Einsatzberichttext
                };
                // The created record is not read back; the form keeps no text id.
                await _storeBerichttext.CreateAsync(create);
                return;
            }

            var update = new EinsatzberichtTextUpdateDto
            {
                einsatznummer = Einsatznummer,
                bericht_text = Einsatzberichttext
            };
            await _storeBerichttext.UpdateAsync(existing.einsatzberichttext_id, update);
        }

        /// <summary>
        /// Builds one payload from all form fields and snapshots, then creates or updates the
        /// report found by Einsatznummer.
        /// </summary>
        private async Task SaveEinsatzberichtAsync()
        {
            var all = await _storeBericht.GetAllAsync();
            var existing = all.FirstOrDefault(x => string.Equals(x.einsatznummer,Einsatznummer,StringComparison.OrdinalIgnoreCase));

            // Empty snapshots are sent as null, and non-empty ones as a copy of the form's list.
            var teilnehmerSnapshotList = (TeilnehmerSnapshot?.Count ?? 0) > 0
                ? new List<EinsatzberichtTeilnehmerSnapshotDto>(TeilnehmerSnapshot!)
                : null;
            var paSnapshotList = (PaSnapshot?.Count ?? 0) > 0
                ? new List<EinsatzberichtPaSnapshotDto>(PaSnapshot!)
                : null;

            // Only marked rows count, duplicates are removed ignoring case, and blank ids are
            // dropped: marked ids "A", "a" and "" give ["A"].
            var selectedFahrzeugIds = EinsatzberichtFahrzeuge
                .Where(x => x.IsSelected)
                .Select(x => x.FahrzeugId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (selectedFahrzeugIds.Count == 0)
                selectedFahrzeugIds = new List<string>();

            // A matching record with a blank id is treated like no record, so a new one is
            // created.
            if (existing == null || string.IsNullOrWhiteSpace(existing.einsatzbericht_id))
            {
                var create = new EinsatzberichtCreateDto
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
                    einsatzberichttext = Einsatzberichttext,
                    einsatzleiter = Einsatzleiter,

                    // Snapshots aus dem Einsatz übernehmen
                    teilnehmer_snapshot = teilnehmerSnapshotList,
                    pa_snapshot = paSnapshotList,
                    fahrzeuge_snapshot = selectedFahrzeugIds
                };

                // Storing the returned id switches the form to update mode, so the next save
                // updates this record.
                var created = await _storeBericht.CreateAsync(create);
                EinsatzberichtId = created.einsatzbericht_id;
                await _mainPage.DisplayAlert("Erfolg", $"Einsatzbericht angelegt für Einsatz {created.einsatznummer}.", "OK");
                return;
            }

            // The id is sent both inside the DTO and as the UpdateAsync argument.
            var update = new EinsatzberichtUpdateDto
            {
                einsatzbericht_id = existing.einsatzbericht_id,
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
                einsatzberichttext = Einsatzberichttext,
                einsatzleiter = Einsatzleiter,

                // Snapshots aktualisieren
                teilnehmer_snapshot = teilnehmerSnapshotList,
                pa_snapshot = paSnapshotList,
                fahrzeuge_snapshot = selectedFahrzeugIds
            };

            var updated = await _storeBericht.UpdateAsync(existing.einsatzbericht_id, update);
            // The id is taken from the returned record, which also refreshes the derived UI
            // properties.
            EinsatzberichtId = updated.einsatzbericht_id;
            await _mainPage.DisplayAlert("Erfolg", $"Einsatzbericht aktualisiert für Einsatz {updated.einsatznummer}.", "OK");
        }

        /// <summary>
        /// Restores the field defaults. Unlike LoadFrom, it keeps the vehicle rows and only unmarks
        /// them.
        /// </summary>
        [RelayCommand]
        private void FelderLeeren()
        {
            EinsatzId = null;
            // Clearing the id returns the button text and background to create mode.
            EinsatzberichtId = null;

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
            Einsatzberichttext = "";
            Einsatzleiter = "";

            TeilnehmerSnapshot = new List<EinsatzberichtTeilnehmerSnapshotDto>();
            PaSnapshot = new List<EinsatzberichtPaSnapshotDto>();

            foreach (var f in EinsatzberichtFahrzeuge)
                f.IsSelected = false;
        }

        public partial class EinsatzberichtFahrzeugVm : ObservableObject
        {
            /// <summary>
            /// Row model for one vehicle; only IsSelected can change and raise notifications, and
            /// the other values are fixed at construction.
            /// </summary>
            public string FahrzeugId { get; }
            public string Typ { get; }
            public string Kennung { get; }

            [ObservableProperty]
            private bool isSelected;

            public EinsatzberichtFahrzeugVm(string fahrzeugId, string typ, string kennung, bool isSelected)
            {
                FahrzeugId = fahrzeugId;
                Typ = typ;
                Kennung = kennung;
                // Writes the field directly, so building a row raises no change notification.
                this.isSelected = isSelected;
            }
        }
    }
}
