/*
 * Backs a form for creating and editing one vehicle record. LoadFrom fills the observable
 * properties from a read DTO. The save command turns them back into a create or update DTO and
 * sends it through the string-keyed data store, while the image commands upload or delete pictures
 * in three slots through the image store. The station list is fetched over the page's API client
 * and matched to the station number kept in _loadedOrtswehrId, which also decides whether a save
 * must first move the vehicle to another station. FahrzeugId is the state every path checks: while
 * it is empty the form counts as new, image actions are refused and the save button reads as
 * create.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FireDB.Models;
using FireDB.Services;
using Microsoft.Maui.Storage;

namespace FireDB.ViewModels
{
    public partial class FahrzeugFormVM : ObservableObject
    {
        /// <summary>
        /// Supplies the API client factory and the alert dialogs used for every message the form
        /// shows.
        /// </summary>
        private readonly MainPage _mainPage;
        /// <summary>
        /// Keyed by the string vehicle id; used for the duplicate lookup by kennung, for create and
        /// for update.
        /// </summary>
        private readonly IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> _store;
        /// <summary>
        /// Reports which of the three image slots are filled and uploads or deletes a slot's
        /// picture for a vehicle id.
        /// </summary>
        private readonly IFahrzeugImageStore _imageStore;

        /// <summary>
        /// An empty collection counts as not yet loaded, so EnsureOrtswehrLoadedAsync fetches again
        /// until a call returns entries.
        /// </summary>
        public ObservableCollection<OrtswehrReadDto> Ortswehren { get; } = new();

        [ObservableProperty] private OrtswehrReadDto? _selectedOrtswehr;
        [ObservableProperty] private string? _fahrzeug_standort;
        /// <summary>
        /// Station number of the record as last loaded or saved. Station ids in Ortswehren are
        /// strings, so matching parses them. On update it is compared with the selected station to
        /// decide whether the organization endpoint must be called.
        /// </summary>
        private int? _loadedOrtswehrId;
        [ObservableProperty] private string? _fahrzeugId;
        [ObservableProperty] private string _fahrzeug_typ = "";
        [ObservableProperty] private string _fahrzeug_kennzeichen = "";
        [ObservableProperty] private string _fahrzeug_kennung = "";
        [ObservableProperty] private string _fahrzeug_klarname = "";
        [ObservableProperty] private DateTime _fahrzeug_hu_ablauf;
        /// <summary>
        /// Nullable so that clearing the form can leave it unset; saving turns null into true.
        /// </summary>
        [ObservableProperty] private bool? _fahrzeug_aktiv = true;
        [ObservableProperty] private bool _fahrtenbuchAktiv;
        [ObservableProperty] private bool _bild1Vorhanden;
        [ObservableProperty] private bool _bild2Vorhanden;
        [ObservableProperty] private bool _bild3Vorhanden;
        /// <summary>
        /// Placeholder shown until the first status lookup replaces it.
        /// </summary>
        [ObservableProperty] private string _bild1StatusText = "—";
        [ObservableProperty] private string _bild2StatusText = "—";
        [ObservableProperty] private string _bild3StatusText = "—";
        [ObservableProperty] private int _paGeraeteKabinePlaetze;
        [ObservableProperty] private int _paGeraeteReservePlaetze;
        [ObservableProperty] private int _paFlaschenPlaetze;
        [ObservableProperty] private int _paMaskenPlaetze;

        /// <summary>
        /// Compartment names edited in the form, saved as a JSON array of strings.
        /// </summary>
        public ObservableCollection<GeraetefachItemVm> Geraetefaecher { get; } = new();

        public FahrzeugFormVM(
            MainPage mainPage,
            IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> store,
            IFahrzeugImageStore imageStore)
        {
            _mainPage = mainPage;
            _store = store;
            _imageStore = imageStore;

            // The HU date starts at today rather than DateTime.MinValue.
            Fahrzeug_hu_ablauf = DateTime.Today;
        }
        /// <summary>Hält SelectedOrtswehr mit ortswehr_id synchron.</summary>
        private void SyncSelectedOrtswehrFromId()
        {
            // With no stations loaded there is nothing to match, so the current selection is left
            // as it is and a later load can resolve it.
            if (Ortswehren.Count == 0)
                return;
            // Entries with a non-numeric id never match. If _loadedOrtswehrId is null or no entry
            // matches, the selection becomes null. Example: a loaded id of 7 selects the entry
            // whose ortswehr_id is "7".
            SelectedOrtswehr = Ortswehren.FirstOrDefault(o =>
                int.TryParse(o.ortswehr_id, out var x)
                && x == _loadedOrtswehrId);
        }
        /// <summary>
        /// Fetches the station list only while the collection is empty; after that it just re-syncs
        /// the selection, so repeated calls are cheap.
        /// </summary>
        public async Task EnsureOrtswehrLoadedAsync()
        {
            if (Ortswehren.Count > 0)
            {
                SyncSelectedOrtswehrFromId();
                return;
            }
            try
            {
                var client = _mainPage.CreateApiClient();
                // A null JSON body is treated as an empty list, which leaves the collection empty
                // so the next call fetches again.
                var list = await client.GetFromJsonAsync<List<OrtswehrReadDto>>("ortswehr/") ?? new();
                Ortswehren.Clear();
                foreach (var it in list)
                    Ortswehren.Add(it);
                // Matching runs only after the list is filled, because it needs the entries.
                SyncSelectedOrtswehrFromId();
            }
            catch (Exception ex)
            {
                // The list stays empty after a failure, so the next call retries the request.
                await _mainPage.DisplayAlert("Fehler (Ortswehr)", ex.Message, "OK");
            }
        }
        public string SaveButtonText => !string.IsNullOrWhiteSpace(FahrzeugId) ? "Fahrzeug Updaten" : "Fahrzeug Anlegen";

        /// <summary>
        /// Generated hook for FahrzeugId changes; SaveButtonText has no setter, so its change must
        /// be raised here for the button label to update.
        /// </summary>
        partial void OnFahrzeugIdChanged(string? value)
        {
            OnPropertyChanged(nameof(SaveButtonText));
        }

        /// <summary>
        /// Replaces the compartment list from a JSON array of strings, trimming names and dropping
        /// blanks. Example: ["  Fach 1 ", "", null] yields one item "Fach 1". Invalid JSON or a
        /// non-array leaves the list empty, because it is cleared first.
        /// </summary>
        public void SetGeraetefaecherFromJson(string? json)
        {
            Geraetefaecher.Clear();

            if (string.IsNullOrWhiteSpace(json))
                return;

            try
            {
                // The JSON literal null deserializes to null and is handled like an empty array.
                var items = JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();

                foreach (var item in items)
                {
                    var val = (item ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(val))
                    {
                        Geraetefaecher.Add(new GeraetefachItemVm
                        {
                            Name = val
                        });
                    }
                }
            }
            catch
            {
                // ungültiges JSON ignorieren
            }
        }

        /// <summary>
        /// Names are trimmed and deduplicated without regard to case, keeping the first spelling:
        /// ["Fach A"," fach a","", "B"] gives ["Fach A","B"]. If nothing remains, "[]" is returned,
        /// so that saving an emptied list clears the stored one.
        /// </summary>
        public string? GetGeraetefaecherJsonOrNull()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var values = new List<string>();

            foreach (var item in Geraetefaecher)
            {
                var name = (item?.Name ?? "").Trim();
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                if (seen.Add(name))
                    values.Add(name);
            }

            return values.Count > 0
                ? JsonSerializer.Serialize(values)
                : "[]";
        }

        /// <summary>
        /// Copies a read DTO into the form. Missing text becomes "" and a missing HU date becomes
        /// today. The station id is stored before EnsureOrtswehrLoadedAsync runs so that its sync
        /// can select the matching entry. Both trailing calls start without being awaited and
        /// handle their own errors, so they may finish after this method returns.
        /// </summary>
        public void LoadFrom(FahrzeugReadDto dto)
        {
            FahrzeugId = dto.fahrzeug_id;
            Fahrzeug_typ = dto.fahrzeug_typ ?? "";
            Fahrzeug_kennzeichen = dto.fahrzeug_kennzeichen ?? "";
            Fahrzeug_kennung = dto.fahrzeug_kennung ?? "";
            Fahrzeug_klarname = dto.fahrzeug_klarname ?? "";
            Fahrzeug_hu_ablauf = dto.fahrzeug_hu_ablauf ?? DateTime.Today;
            // Copied as is, so a null from the server stays null until a save turns it into true.
            Fahrzeug_aktiv = dto.fahrzeug_aktiv;
            SetGeraetefaecherFromJson(dto.geraetefaecher_json);
            FahrtenbuchAktiv = dto.fahrtenbuch_aktiv;
            _loadedOrtswehrId = dto.ortswehr_id;
            Fahrzeug_standort = dto.fahrzeug_standort; 
            PaGeraeteKabinePlaetze = dto.pa_geraete_kabine_plaetze;
            PaGeraeteReservePlaetze = dto.pa_geraete_reserve_plaetze;
            PaFlaschenPlaetze = dto.pa_flaschen_plaetze;
            PaMaskenPlaetze = dto.pa_masken_plaetze;
            // FahrzeugId is already set above, so the status lookup queries this vehicle's slots.
            _ = RefreshBilderStatusAsync();
            _ = EnsureOrtswehrLoadedAsync();
        }

        /// <summary>
        /// With no vehicle id it skips the store call. On any failure every slot is marked absent
        /// and shows an error text, so the flags are never left from a previous vehicle.
        /// </summary>
        private async Task RefreshBilderStatusAsync()
        {
            if (string.IsNullOrWhiteSpace(FahrzeugId))
            {
                Bild1Vorhanden = Bild2Vorhanden = Bild3Vorhanden = false;
                Bild1StatusText = Bild2StatusText = Bild3StatusText = "Kein Fahrzeug gewählt";
                return;
            }

            try
            {
                var status = await _imageStore.GetBilderStatusAsync(FahrzeugId);
                Bild1Vorhanden = status.slot1;
                Bild2Vorhanden = status.slot2;
                Bild3Vorhanden = status.slot3;

                Bild1StatusText = status.slot1 ? "Vorhanden" : "Nicht vorhanden";
                Bild2StatusText = status.slot2 ? "Vorhanden" : "Nicht vorhanden";
                Bild3StatusText = status.slot3 ? "Vorhanden" : "Nicht vorhanden";
            }
            catch
            {
                Bild1StatusText = Bild2StatusText = Bild3StatusText = "Status konnte nicht geladen werden";
                Bild1Vorhanden = Bild2Vorhanden = Bild3Vorhanden = false;
            }
        }

        /// <summary>
        /// The toolkit generates a SpeichernCommand from this method for the save button to bind
        /// to.
        /// </summary>
        [RelayCommand]
        private async Task SpeichernAsync()
        {
            // Whitespace-only input counts as empty for both required fields.
            if (string.IsNullOrWhiteSpace(Fahrzeug_typ) || string.IsNullOrWhiteSpace(Fahrzeug_kennung))
            {
                await _mainPage.DisplayAlert("Fehler", "Typ und Kennung sind Pflichtfelder.", "OK");
                return;
            }

            int selectedStationId;
            // A station must be selected and must have a numeric id, since the DTOs carry it as an
            // int.
            if (SelectedOrtswehr is null
                || !int.TryParse(SelectedOrtswehr.ortswehr_id, out selectedStationId))
            {
                await _mainPage.DisplayAlert("Fehler", "Eine Ortsfeuerwehr muss ausgewählt werden.", "OK");
                return;
            }

            try
            {
                // For a new form, an existing vehicle whose kennung matches without regard to case
                // becomes the record to update. Entering "hlf 1" when "HLF 1" exists therefore
                // updates that vehicle instead of creating a second one.
                var existingId = FahrzeugId;
                if (string.IsNullOrWhiteSpace(existingId) && !string.IsNullOrWhiteSpace(Fahrzeug_kennung))
                {
                    // Loads every vehicle just for this lookup; it runs only when no id is set.
                    var all = await _store.GetAllAsync();
                    var dup = all.FirstOrDefault(x =>
                        string.Equals(x.fahrzeug_kennung, Fahrzeug_kennung, StringComparison.OrdinalIgnoreCase));
                    existingId = dup?.fahrzeug_id;
                }

                // Built for both paths; the update DTO copies its fields, except the station,
                // which has its own call. A null aktiv value is sent as true, and a blank location
                // is sent as null.
                var createDto = new FahrzeugCreateDto
                {
                    fahrzeug_typ = Fahrzeug_typ,
                    fahrzeug_kennzeichen = Fahrzeug_kennzeichen,
                    fahrzeug_kennung = Fahrzeug_kennung,
                    fahrzeug_klarname = Fahrzeug_klarname,
                    fahrzeug_hu_ablauf = Fahrzeug_hu_ablauf,
                    fahrzeug_aktiv = Fahrzeug_aktiv ?? true,
                    geraetefaecher_json = GetGeraetefaecherJsonOrNull(),
                    fahrtenbuch_aktiv = FahrtenbuchAktiv,
                    ortswehr_id = selectedStationId,
                    fahrzeug_standort = string.IsNullOrWhiteSpace(Fahrzeug_standort) ? null : Fahrzeug_standort.Trim(),
                    pa_geraete_kabine_plaetze = PaGeraeteKabinePlaetze,
                    pa_geraete_reserve_plaetze = PaGeraeteReservePlaetze,
                    pa_flaschen_plaetze = PaFlaschenPlaetze,
                    pa_masken_plaetze = PaMaskenPlaetze
                };

                if (!string.IsNullOrWhiteSpace(existingId))
                {
                    // The station change goes to its own endpoint before the field update. If it
                    // fails, EnsureSuccessStatusCode throws and the field update is not sent. For
                    // a form that was cleared or never loaded, _loadedOrtswehrId is null, so this
                    // call is made.
                    if (_loadedOrtswehrId != selectedStationId)
                    {
                        // The id is escaped because it is placed into a URL path segment.
                        using var orgResp = await _mainPage.CreateApiClient().PutAsJsonAsync(
                            $"fahrzeug/{Uri.EscapeDataString(existingId)}/organization",
                            new FahrzeugOrganizationUpdateDto { ortswehr_id = selectedStationId });
                        orgResp.EnsureSuccessStatusCode();
                    }

                    var updateDto = new FahrzeugUpdateDto
                    {
                        fahrzeug_typ = createDto.fahrzeug_typ,
                        fahrzeug_kennzeichen = createDto.fahrzeug_kennzeichen,
                        fahrzeug_kennung = createDto.fahrzeug_kennung,
                        fahrzeug_klarname = createDto.fahrzeug_klarname,
                        fahrzeug_hu_ablauf = createDto.fahrzeug_hu_ablauf,
                        fahrzeug_aktiv = createDto.fahrzeug_aktiv,
                        geraetefaecher_json = createDto.geraetefaecher_json,
                        fahrtenbuch_aktiv = createDto.fahrtenbuch_aktiv,
                        fahrzeug_standort = createDto.fahrzeug_standort,
                        pa_geraete_kabine_plaetze = createDto.pa_geraete_kabine_plaetze,
                        pa_geraete_reserve_plaetze = createDto.pa_geraete_reserve_plaetze,
                        pa_flaschen_plaetze = createDto.pa_flaschen_plaetze,
                        pa_masken_plaetze = createDto.pa_masken_plaetze
                    };

                    // A null result is turned into an exception so that it reaches the general
                    // catch and is shown as an error.
                    var updated = await _store.UpdateAsync(existingId, updateDto)
                                   ?? throw new InvalidOperationException("Der Server hat kein aktualisiertes Fahrzeug zurückgegeben.");

                    FahrzeugId = updated.fahrzeug_id;
                    // The record now sits at the selected station, so the next save skips the
                    // organization call unless the selection changes.
                    _loadedOrtswehrId = selectedStationId;
                    await _mainPage.DisplayAlert("Erfolg", $"Geändert: {updated.fahrzeug_typ} {updated.fahrzeug_kennung}", "OK");
                }
                else
                {
                    var created = await _store.CreateAsync(createDto)
                                  ?? throw new InvalidOperationException("Der Server hat kein neu angelegtes Fahrzeug zurückgegeben.");

                    FahrzeugId = created.fahrzeug_id;
                    // Takes the station from the server's response rather than from the selection.
                    _loadedOrtswehrId = created.ortswehr_id;
                    await _mainPage.DisplayAlert("Erfolg", $"Angelegt: {created.fahrzeug_typ} {created.fahrzeug_kennung}", "OK");
                }

                // Runs after either path, since a create has only just set FahrzeugId.
                await RefreshBilderStatusAsync();
            }
            catch (HttpRequestException httpEx)
            {
                // Request failures, including non-success codes raised by EnsureSuccessStatusCode,
                // get their own title; any other exception falls to the next catch.
                await _mainPage.DisplayAlert("Netzwerkfehler", httpEx.Message, "OK");
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
            }
        }

        /// <summary>
        /// Resets the form to a new record. The loaded station list is kept, and the image status
        /// switches to the no-vehicle text because FahrzeugId becomes null.
        /// </summary>
        [RelayCommand]
        private void FelderLeeren()
        {
            // Setting null also switches the save button back to create through
            // OnFahrzeugIdChanged.
            FahrzeugId = null;
            Fahrzeug_typ = "";
            Fahrzeug_kennzeichen = "";
            Fahrzeug_kennung = "";
            Fahrzeug_klarname = "";
            Fahrzeug_hu_ablauf = DateTime.Today;
            Fahrzeug_aktiv = null;
            Geraetefaecher.Clear();
            FahrtenbuchAktiv = false;
            Fahrzeug_standort = null;

            SelectedOrtswehr = null;
            // Clearing this means a later save that finds a vehicle by kennung sends the
            // organization call.
            _loadedOrtswehrId = null;

            // Geräteplätze zurücksetzen
            PaGeraeteKabinePlaetze = 0;
            PaGeraeteReservePlaetze = 0;
            PaFlaschenPlaetze = 0;
            PaMaskenPlaetze = 0;

            _ = RefreshBilderStatusAsync();
        }

        /// <summary>
        /// One command per slot, so each button binds without a command parameter.
        /// </summary>
        [RelayCommand]
        private async Task UploadBild1Async() => await UploadBildAsync(1);

        [RelayCommand]
        private async Task UploadBild2Async() => await UploadBildAsync(2);

        [RelayCommand]
        private async Task UploadBild3Async() => await UploadBildAsync(3);

        [RelayCommand]
        private async Task DeleteBild1Async() => await DeleteBildAsync(1);

        [RelayCommand]
        private async Task DeleteBild2Async() => await DeleteBildAsync(2);

        [RelayCommand]
        private async Task DeleteBild3Async() => await DeleteBildAsync(3);

        /// <summary>
        /// Requires a vehicle id, because images are stored under it.
        /// </summary>
        private async Task UploadBildAsync(int slot)
        {
            if (string.IsNullOrWhiteSpace(FahrzeugId))
            {
                await _mainPage.DisplayAlert("Hinweis", "Bitte zuerst ein Fahrzeug auswählen oder speichern.", "OK");
                return;
            }

            try
            {
                var result = await FilePicker.Default.PickAsync(new PickOptions
                {
                    PickerTitle = $"Bild {slot} auswählen",
                    FileTypes = FilePickerFileType.Images
                });

                // A cancelled picker returns null and the method ends without any message.
                if (result is null)
                    return;

                // Falls back to a generic binary type when the picker reports no content type.
                var contentType = result.ContentType ?? "application/octet-stream";

                // The stream is disposed once the upload call completes or throws.
                await using var stream = await result.OpenReadAsync();
                await _imageStore.UploadBildAsync(
                    FahrzeugId,
                    slot,
                    stream,
                    result.FileName,
                    contentType);

                // The status is refreshed before the success alert, so the dialog appears over
                // updated slot texts.
                await RefreshBilderStatusAsync();
                await _mainPage.DisplayAlert("Erfolg", $"Bild {slot} wurde hochgeladen.", "OK");
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Fehler", "Upload fehlgeschlagen: " + ex.Message, "OK");
            }
        }

        private async Task DeleteBildAsync(int slot)
        {
            if (string.IsNullOrWhiteSpace(FahrzeugId))
            {
                await _mainPage.DisplayAlert("Hinweis", "Bitte zuerst ein Fahrzeug auswählen.", "OK");
                return;
            }

            try
            {
                // With two buttons, DisplayAlert returns true only when "Ja" is chosen.
                var confirm = await _mainPage.DisplayAlert("Löschen", $"Bild {slot} wirklich löschen?", "Ja", "Abbrechen");
                if (!confirm)
                    return;

                await _imageStore.DeleteBildAsync(FahrzeugId, slot);
                await RefreshBilderStatusAsync();
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Fehler", "Löschen fehlgeschlagen: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// Unlike SetGeraetefaecherFromJson, this keeps names untrimmed and turns null entries into
        /// empty names, and a JSON null leaves the list empty.
        /// </summary>
        private void LoadGeraetefaecherFromJson(string? json)
        {
            Geraetefaecher.Clear();

            if (string.IsNullOrWhiteSpace(json))
                return;

            try
            {
                var items = System.Text.Json.JsonSerializer.Deserialize<List<string>>(json);
                if (items is null)
                    return;

                foreach (var item in items)
                {
                    Geraetefaecher.Add(new GeraetefachItemVm
                    {
                        Name = item ?? ""
                    });
                }
            }
            catch
            {
                // ungültiges JSON ignorieren
            }
        }

        /// <summary>
        /// Returns null rather than "[]" when there is nothing to store. Names are trimmed and
        /// blanks dropped, but duplicates are kept, unlike in GetGeraetefaecherJsonOrNull.
        /// </summary>
        private string? BuildGeraetefaecherJson()
        {
            if (Geraetefaecher.Count == 0)
                return null;

            var items = Geraetefaecher
                .Select(x => (x.Name ?? "").Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            if (items.Count == 0)
                return null;

            return System.Text.Json.JsonSerializer.Serialize(items);
        }
    }
}
