/*
 * Shows the logbook entries of the vehicle whose FahrzeugId is set on the bound FahrzeugFormVM,
 * newest first, and lets the user choose a vehicle, add, cancel or correct entries and save a PDF
 * export. Everything runs through LoadJournalAsync, which fills the JournalEntries collection
 * shown by CvJournal. A reload happens when the BindingContext is set, when the VM's FahrzeugId
 * changes, and after each write to the FahrtenbuchStore. Overlapping loads are settled by the
 * shared _loadVersion counter, and navigation is left to listeners of NextRequested and
 * LastRequested.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Storage;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Services;
using FireDB.ViewModels;
using FireDB.Views.Popups;
using System.Collections.ObjectModel;

namespace FireDB.Views.Pane_Fahrzeuge
{
    public partial class Pane_Fahrzeuge_2 : ContentView
    {
        /// <summary>
        /// The collection CvJournal shows; LoadJournalAsync refills it, and it is also emptied by
        /// the clear-fields button.
        /// </summary>
        public ObservableCollection<FahrtenbuchReadDto> JournalEntries { get; } = new();
        private bool _vmEventsAttached;
        private FahrzeugFormVM? _attachedVm;
        /// <summary>
        /// Raised at the start of each LoadJournalAsync. For example, load A takes 1 and load B
        /// takes 2; when A's fetch returns, 1 != 2, so A returns without touching the list.
        /// </summary>
        private int _loadVersion;

        public Pane_Fahrzeuge_2()
        {
            InitializeComponent();

            CvJournal.ItemsSource = JournalEntries;

            SetJournalStatus("Kein Fahrzeug gewählt");

            // The VM only arrives through BindingContext, so hooking and the first load are
            // deferred to this handler.
            BindingContextChanged += OnBindingContextChanged;
        }

        /// <summary>
        /// A context that is not a FahrzeugFormVM, null included, is ignored and leaves the list
        /// and status as they are.
        /// </summary>
        private async void OnBindingContextChanged(object? sender, EventArgs e)
        {
            if (BindingContext is not FahrzeugFormVM vm)
                return;

            // The path is resolved against the new VM, so the button's command follows whichever
            // VM is current.
            BtnFahrzeug_FelderLeeren.SetBinding(Button.CommandProperty, "FelderLeerenCommand");

            // The flag and the stored VM make sure only one PropertyChanged handler is attached, to
            // the current VM, however often the BindingContext changes. Without it, each change would
            // add another handler, and every FahrzeugId change would trigger several overlapping reloads.
            if (!_vmEventsAttached || !ReferenceEquals(_attachedVm, vm))
            {
                // Detaching from the previous VM stops its FahrzeugId changes from reloading this
                // pane's list.
                if (_attachedVm is not null)
                    _attachedVm.PropertyChanged -= OnVmPropertyChanged;

                vm.PropertyChanged += OnVmPropertyChanged;
                _attachedVm = vm;

                _vmEventsAttached = true;
            }

            // Reloads even when the same VM is assigned again, so the list matches its current
            // FahrzeugId.
            await LoadJournalAsync();
        }

        private async void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Only FahrzeugId changes trigger a reload; all other VM properties are ignored here.
            if (args.PropertyName == nameof(FahrzeugFormVM.FahrzeugId))
            {
                await LoadJournalAsync();
            }
        }

        // -------------------- Header + Next/Back --------------------

        public event EventHandler? NextRequested;
        public event EventHandler? LastRequested;

        private void SetJournalStatus(string text)
        {
            LblJournalStatus.Text = text;
        }

        /// <summary>
        /// Finds a Page for alerts and popups: first the window's page, then the nearest Page up
        /// the Parent chain, then any app window that has a page. Returns null if none is found,
        /// and callers then skip their UI.
        /// </summary>
        private Page? GetHostingPage()
        {
            // 1) Wenn bereits sichtbar
            if (Window?.Page is Page winPage)
                return winPage;

            // 2) Wenn nur parent-chain vorhanden
            Element? node = this;
            // Stops at the first Page ancestor or at the root, where node becomes null.
            while (node is not null && node is not Page)
                node = node.Parent;

            if (node is Page pagePopup)
                return pagePopup;

            // 3) Fallback
            return Application.Current?.Windows.FirstOrDefault(w => w?.Page != null)?.Page;
        }

        // -------------------- Daten laden --------------------

        private async Task LoadJournalAsync()
        {
            try
            {
                // Taken before any await, so later calls always get a larger number than this one.
                var version = ++_loadVersion;

                // The list is cleared before the vehicle check, so with no vehicle chosen it stays
                // empty.
                JournalEntries.Clear();

                if (BindingContext is not FahrzeugFormVM vm ||
                    string.IsNullOrWhiteSpace(vm.FahrzeugId))
                {
                    SetJournalStatus("Kein Fahrzeug gewählt");
                    return;
                }

                var store = ServiceHelper.GetRequiredService<FahrtenbuchStore>();
                // Only active entries are requested.
                var items = await store.GetByFahrzeugAsync(vm.FahrzeugId, onlyActive: true);

                // A newer load has started meanwhile; only that one fills the list.
                if (version != _loadVersion)
                    return;

                // Newest entry first by datum_uhrzeit.
                var sorted = items
                    .OrderByDescending(x => x.datum_uhrzeit)
                    .ToList();

                foreach (var item in sorted)
                    JournalEntries.Add(item);

                // Setting ItemsSource to null and back makes the CollectionView rebind the same
                // collection.
                CvJournal.ItemsSource = null;
                CvJournal.ItemsSource = JournalEntries;

                SetJournalStatus($"{JournalEntries.Count} Einträge");
            }
            catch (Exception ex)
            {
                // Any failure in the fetch or the list update ends here; the status shows the
                // failure and an alert follows only if a page can be found.
                SetJournalStatus("Laden fehlgeschlagen");

                Page? page = GetHostingPage();
                if (page is not null)
                    await page.DisplayAlert("Fehler", $"Fahrtenbuch konnte nicht geladen werden: {ex.Message}", "OK");
            }
        }

        // -------------------- Fahrzeugsuche Popup --------------------

        private async void BtnFahrzeugSuchePopup_Clicked(object s, EventArgs e)
        {
            // Without a hosting page no popup or alert can be shown, so the click does nothing.
            Page? page = GetHostingPage();
            if (page is null) return;

            try
            {
                // All vehicles are fetched and handed to the search popup for picking.
                var fahrzeugdaten = await ServiceHelper
                    .GetRequiredService<IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto>>()
                    .GetAllAsync();

                var popup = new FahrzeugSuchePopup(fahrzeugdaten);
                var popupResult = await page.ShowPopupAsync<FahrzeugReadDto>(popup);

                // Tapping outside and an empty result both end the search with no change.
                if (popupResult.WasDismissedByTappingOutsideOfPopup)
                    return;

                var selectedFahrzeug = popupResult.Result;
                if (selectedFahrzeug is null)
                    return;

                if (BindingContext is FahrzeugFormVM vm)
                {
                    // LoadFrom may also change FahrzeugId and fire the PropertyChanged reload, so the
                    // list can be loaded twice in a row; only the later load fills it.
                    vm.LoadFrom(selectedFahrzeug);
                    await LoadJournalAsync();
                }
            }
            catch (Exception ex)
            {
                await page.DisplayAlert("Fehler", $"Fahrzeuge konnten nicht geladen werden: {ex.Message}", "OK");
            }
        }

        // -------------------- Fahrtenbuch --------------------

        private async void BtnFahrtenbuchNeu_Clicked(object sender, EventArgs e)
        {
            // Adding an entry needs both a page for the popup and a chosen vehicle.
            Page? page = GetHostingPage();
            if (page is null) return;

            if (BindingContext is not FahrzeugFormVM vm || string.IsNullOrWhiteSpace(vm.FahrzeugId))
            {
                await page.DisplayAlert("Hinweis", "Bitte zuerst ein Fahrzeug auswählen.", "OK");
                return;
            }

            try
            {
                var store = ServiceHelper.GetRequiredService<FahrtenbuchStore>();

                var defaults = await store.GetDefaultsAsync(vm.FahrzeugId);

                // The popup is prefilled from the store's defaults; with no defaults it starts at
                // 0 km with an empty destination and no Einsatz.
                var popup = new Popup_FahrtenbuchEintrag(
                    fahrzeugId: vm.FahrzeugId,
                    defaultKmBeginn: defaults?.latest_kilometer_ende ?? 0,
                    defaultFahrtziel: defaults?.fahrtziel ?? "",
                    defaultEinsatzId: defaults?.einsatz_id,
                    defaultEinsatzSnapshot: defaults?.einsatz_snapshot
                );

                var popupResult = await page.ShowPopupAsync<FahrtenbuchCreateDto>(popup);
                if (popupResult.WasDismissedByTappingOutsideOfPopup || popupResult.Result is null)
                    return;

                // Saved first, then reloaded so the new entry shows before the confirmation.
                await store.CreateAsync(popupResult.Result);

                await LoadJournalAsync();

                await page.DisplayAlert("Erfolg", "Fahrtenbuch-Eintrag wurde gespeichert.", "OK");
            }
            catch (Exception ex)
            {
                await page.DisplayAlert("Fehler", $"Speichern fehlgeschlagen: {ex.Message}", "OK");
            }
        }

        private async void BtnFahrtenbuchExport_Clicked(object sender, EventArgs e)
        {
            Page? page = GetHostingPage();
            if (page is null) return;

            if (BindingContext is not FahrzeugFormVM vm || string.IsNullOrWhiteSpace(vm.FahrzeugId))
            {
                await page.DisplayAlert("Hinweis", "Bitte zuerst ein Fahrzeug auswählen.", "OK");
                return;
            }

            try
            {
                var store = ServiceHelper.GetRequiredService<FahrtenbuchStore>();
                // The store returns the PDF bytes and a file name; only active entries are
                // exported.
                var (bytes, fileName) = await store.DownloadExportPdfAsync(vm.FahrzeugId, nurAktiv: true);

                // A null or zero-length payload is reported instead of saving an empty file.
                if (bytes is null || bytes.Length == 0)
                {
                    await page.DisplayAlert("Fehler", "Die exportierte PDF-Datei ist leer.", "OK");
                    return;
                }

                // The stream is disposed at the end of the method, after SaveAsync has finished.
                using var stream = new MemoryStream(bytes);
                var result = await FileSaver.Default.SaveAsync(fileName, stream, CancellationToken.None);

                if (result.IsSuccessful)
                {
                    await page.DisplayAlert("Erfolg", $"PDF gespeichert:\n{result.FilePath}", "OK");
                    return;
                }

                // A non-success result covers a cancelled save dialog too; with no exception the
                // line after the newline stays empty.
                await page.DisplayAlert("Hinweis", $"Speichern abgebrochen oder fehlgeschlagen:\n{result.Exception?.Message}", "OK");
            }
            catch (Exception ex)
            {
                await page.DisplayAlert("Fehler", $"PDF-Export fehlgeschlagen: {ex.Message}", "OK");
            }
        }

        private async void CvJournal_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Clearing SelectedItem below raises SelectionChanged again with an empty
                // selection, which this check returns on, so the sheet opens once.
                if (e.CurrentSelection?.FirstOrDefault() is not FahrtenbuchReadDto selected)
                    return;

                // Auswahl sofort wieder aufheben
                CvJournal.SelectedItem = null;

                Page? page = GetHostingPage();
                if (page is null) return;

                var actions = new List<string>();

                // Entries already cancelled (is_storniert) offer only the abort choice.
                if (!selected.is_storniert)
                {
                    actions.Add("Stornieren");
                    actions.Add("Korrigieren");
                }

                actions.Add("Abbrechen");

                var action = await page.DisplayActionSheet(
                    "Fahrtenbuch-Eintrag",
                    "Abbrechen",
                    null,
                    actions.ToArray());

                // A dismissed sheet gives null or blank, treated like choosing to abort.
                if (string.IsNullOrWhiteSpace(action) || action == "Abbrechen")
                    return;

                var store = ServiceHelper.GetRequiredService<FahrtenbuchStore>();

                if (action == "Stornieren")
                {
                    var grund = await page.DisplayPromptAsync(
                        "Storno",
                        "Grund für Storno:",
                        initialValue: "Korrektur erforderlich");

                    // Null means the prompt was cancelled; an empty reason is still sent.
                    if (grund is null)
                        return;

                    // The entry is cancelled under a fixed client name, then the list is reloaded.
                    await store.StornoAsync(selected.eintrag_id, new FahrtenbuchStornoDto
                    {
                        storno_grund = grund,
                        storniert_by = "MAUI-Client"
                    });

                    await LoadJournalAsync();
                    return;
                }

                if (action == "Korrigieren")
                {
                    // Defaults are looked up by the selected entry's fahrzeug_id, not the VM's.
                    var defaults = await store.GetDefaultsAsync(selected.fahrzeug_id);

                    var popup = new Popup_FahrtenbuchKorrektur(
                        source: selected,
                        defaultEinsatzId: defaults?.einsatz_id,
                        defaultEinsatzSnapshot: defaults?.einsatz_snapshot);

                    // A dismissed or empty correction popup leaves the entry unchanged.
                    var popupResult = await page.ShowPopupAsync<FahrtenbuchKorrekturDto>(popup);
                    if (popupResult.WasDismissedByTappingOutsideOfPopup || popupResult.Result is null)
                        return;

                    // The correction is sent for the selected entry id, then the list is reloaded
                    // to show it.
                    await store.KorrekturAsync(selected.eintrag_id, popupResult.Result);
                    await LoadJournalAsync();
                    return;
                }
            }
            catch (Exception ex)
            {
                // Errors from the sheet, prompt, popup or store land here; the alert shows only if
                // a page is found.
                Page? page = GetHostingPage();
                if (page is not null)
                    await page.DisplayAlert("Fehler", ex.Message, "OK");
            }
        }

        private void BtnFahrzeug_NextPage3_Clicked(object sender, EventArgs e)
        {
            // The pane does not navigate itself; a listener decides what "next" means.
            NextRequested?.Invoke(this, EventArgs.Empty);
        }

        private void BtnFahrzeug_FelderLeeren_Clicked(object sender, EventArgs e)
        {
            // Clears only this pane's list and status; _loadVersion is not raised here, so a load
            // still running can refill the list afterwards.
            JournalEntries.Clear();
            CvJournal.ItemsSource = null;
            CvJournal.ItemsSource = JournalEntries;
            SetJournalStatus("Kein Fahrzeug gewählt");
        }

        private void BtnFahrzeug_BackPage1_Clicked(object sender, EventArgs e)
        {
            // Raised for the back button, again leaving navigation to the listener.
            LastRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
