/*
 * Main screen code for the Einsatzleiter role, holding the vehicle, Einsatz and Dienst stores. On
 * first load it fetches Dienste and Einsätze in parallel to fill two pickers, then refreshes them
 * quietly in the background. The pickers' selections feed two export buttons, which download an
 * XLSX file through the MainPage API into the user's Downloads folder. The other buttons push
 * sub-views onto the MainPage with the matching store. SlideTrack is sized to the viewport on
 * resize, and detaching the view resets the load flag and cancels pending work so that
 * re-attaching loads again.
 */
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FireDB.Views
{
    public partial class View_Einsatzleiter : ContentView
    {
        private readonly MainPage _mainPage;

        private readonly IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> _storeFahrzeug;
        private readonly IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> _storeEinsatz;
        private readonly IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto> _storeDienst;

        /// <summary>
        /// Set only by the picker handlers; null until the user picks an entry, or when the picked
        /// item is not an EinsatzReadDto.
        /// </summary>
        private EinsatzReadDto _ausgewaehlterEinsatz;
        private DienstReadDto _ausgewaehlterDienst;

        /// <summary>
        /// Guards against loading twice; OnParentSet clears it when the view is detached.
        /// </summary>
        private bool _loadedOnce;
        /// <summary>
        /// Cancelled and replaced at each load and cancelled on detach; the refresh source below is
        /// handled the same way per refresh.
        /// </summary>
        private CancellationTokenSource _loadCts;
        private CancellationTokenSource _refreshCts;
        private double _pageWidth;
        private bool _isAnimating;
        /// <summary>
        /// Width last written to the layout, used for the half-pixel threshold in Root_SizeChanged.
        /// </summary>
        private double _lastAppliedWidth;

        public View_Einsatzleiter(MainPage mainPage,
                                  IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> storeFahrzeug,
                                  IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> storeEinsatz,
                                  IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto> storeDienst)
        {
            InitializeComponent();

            _mainPage = mainPage;
            _storeFahrzeug = storeFahrzeug;
            _storeEinsatz = storeEinsatz;
            _storeDienst = storeDienst;
            _pageWidth = 0;
            _isAnimating = false;
        }

        private void Root_SizeChanged(object sender, EventArgs e)
        {
            // Skips sizing passes where the viewport has no positive width yet.
            if (SlideViewport?.Width <= 0)
                return;

            // WICHTIG: Während einer laufenden Slide-Animation NICHT eingreifen, sonst überschreiben
            // wir die animierten Werte und die Seite poppt zurück.
            if (_isAnimating)
                return;

            // Bewegungsschwelle: Diff < 0.5 Pixel wird ignoriert, damit kleine
            // Layout-Bewegungen keine Re-Positionierung des SlideTrack auslösen.
            if (Math.Abs(SlideViewport.Width - _lastAppliedWidth) < 0.5)
                return;

            // Example: last applied 400, new width 400.3 gives a diff of 0.3, so the check above
            // returns; 401 passes and becomes the new reference.
            _lastAppliedWidth = SlideViewport.Width;
            _pageWidth = SlideViewport.Width;
            Page1.WidthRequest = _pageWidth;
            SlideTrack.WidthRequest = _pageWidth;
            // Resetting the translation keeps the track aligned to the new width instead of an
            // offset computed for the old one.
            SlideTrack.TranslationX = 0;
        }

        private async void ContentView_Einsatzleiter_Loaded(object sender, EventArgs e)
        {
            // Doppel-Aufrufe absorbieren: Loaded kann mehrfach feuern, wenn die View re-parented wird.
            if (_loadedOnce)
                return;
            _loadedOnce = true;

            // Any earlier load source is cancelled before a fresh one takes its place.
            _loadCts?.Cancel();
            _loadCts = new CancellationTokenSource();

            try
            {
                // View kurz yielden lassen, bevor auf die Picker-Elemente zugegriffen wird.
                await Task.Yield();

                // Beide Netzwerkanfragen PARALLEL starten.
                var diensteTask = _storeDienst.GetAllAsync();
                var einsaetzeTask = _storeEinsatz.GetAllAsync();

                // If either request fails, WhenAll throws and the catch below shows the error; the
                // awaits that follow only read results of finished tasks.
                await Task.WhenAll(diensteTask, einsaetzeTask);

                // A null result from the store becomes an empty list, so the picker gets an empty
                // source rather than null.
                var dienste = (await diensteTask)?.ToList() ?? new List<DienstReadDto>();
                var einsaetze = (await einsaetzeTask)?.ToList() ?? new List<EinsatzReadDto>();

                // Zurück auf UI-Thread für UI-Update.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    DienstPicker.ItemsSource = dienste;
                    EinsatzPicker.ItemsSource = einsaetze;
                });

                // Refresh im Hintergrund starten (nach initialer Anzeige), ohne UI zu blockieren.
                StartBackgroundRefresh();
            }
            catch (Exception ex)
            {
                // Only the first load reports errors; the background refresh swallows its own.
                await _mainPage.DisplayAlert("Fehler (Laden)", ex.Message, "OK");
            }
        }

        private void EinsatzPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Stored so the export buttons can read the current choice without touching the
            // picker.
            _ausgewaehlterEinsatz = EinsatzPicker.SelectedItem as EinsatzReadDto;
        }

        private void DienstPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            _ausgewaehlterDienst = DienstPicker.SelectedItem as DienstReadDto;
        }

        /// <summary>
        /// Refresht die Picker-Daten im Hintergrund (leise) und ersetzt ItemsSource nur wenn sich etwas geändert hat.
        /// </summary>
        private void StartBackgroundRefresh()
        {
            // Starting a new refresh cancels one still waiting or fetching, so at most one refresh
            // is meant to apply its results.
            _refreshCts?.Cancel();
            _refreshCts = new CancellationTokenSource();
            var ct = _refreshCts.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    // Kurze Verzögerung: initiale Anzeige kommt zuerst, Hintergrund-Refresh danach.
                    await Task.Delay(600, ct);

                    var diensteTask = _storeDienst.GetAllAsync();
                    var einsaetzeTask = _storeEinsatz.GetAllAsync();

                    await Task.WhenAll(diensteTask, einsaetzeTask);

                    var diensteNew = (await diensteTask)?.ToList() ?? new List<DienstReadDto>();
                    var einsaetzeNew = (await einsaetzeTask)?.ToList() ?? new List<EinsatzReadDto>();

                    // A refresh cancelled while its requests were running drops the results here
                    // rather than overwriting newer data.
                    if (ct.IsCancellationRequested)
                        return;

                    // Änderungsdetektion: nur neue ItemsSource setzen wenn sich tatsächlich was geändert hat.
                    bool diensteChanged = HasListChanged(DienstPicker.ItemsSource as IEnumerable<DienstReadDto>, diensteNew,
                        x => x.dienstnummer);
                    bool einsaetzeChanged = HasListChanged(EinsatzPicker.ItemsSource as IEnumerable<EinsatzReadDto>, einsaetzeNew,
                        x => x.einsatznummer);

                    // Leaving ItemsSource untouched when nothing changed avoids resetting the
                    // pickers' current selection.
                    if (!diensteChanged && !einsaetzeChanged)
                        return;

                    // Only the lists that changed are replaced, and only on the UI thread.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        if (diensteChanged)
                            DienstPicker.ItemsSource = diensteNew;
                        if (einsaetzeChanged)
                            EinsatzPicker.ItemsSource = einsaetzeNew;
                    });
                }
                catch (OperationCanceledException)
                {
                    // vollstaendig ignoriert
                }
                catch (Exception)
                {
                    // Hintergrund-Refresh: Fehler still ignorieren (User sieht bereits Ursprungs-Daten).
                }
            }, ct);
        }

        /// <summary>
        /// Compares lists by key only, position by position with ordinal matching. A null old list
        /// always counts as changed. Example: old keys ["A","B"], new ["B","A"] differ at index 0,
        /// so true. Entries whose keys match but whose other fields differ count as unchanged, so
        /// the picker keeps the old objects.
        /// </summary>
        private static bool HasListChanged<T>(IEnumerable<T> oldItems, List<T> newItems, Func<T, string> keySelector)
        {
            if (oldItems is null)
                return true;

            // Null keys are mapped to an empty string so comparison never sees null.
            var oldKeys = oldItems.Select(x => keySelector(x) ?? "").ToList();
            var newKeys = newItems.Select(x => keySelector(x) ?? "").ToList();

            if (oldKeys.Count != newKeys.Count)
                return true;

            for (int i = 0; i < oldKeys.Count; i++)
            {
                if (!string.Equals(oldKeys[i], newKeys[i], StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        private void BtnEinsatzbericht_Clicked(object sender, EventArgs e)
        {
            // The anlegen and editieren buttons of each area push the same main view with the same
            // store.
            _mainPage.PushView(new View_Einsatzbericht_Main(_mainPage, _storeEinsatz));
        }

        private void BtnEmailEingang_Clicked(object sender, EventArgs e)
        {
            // The email monitor service is resolved from the service container on each click, not
            // held as a field.
            var mon = ServiceHelper.GetRequiredService<FireDB.Services.IEmailMonitorService>();
            _mainPage.PushView(new View_EmailEingang(_mainPage, mon, null));
        }

        private void BtnFahrzeug_anlegen_Clicked(object sender, EventArgs e)
        {
            _mainPage.PushView(new View_Fahrzeuge_Main(_mainPage, _storeFahrzeug));
        }

        private void BtnFahrzeug_editieren_Clicked(object sender, EventArgs e)
        {
            _mainPage.PushView(new View_Fahrzeuge_Main(_mainPage, _storeFahrzeug));
        }

        private void BtnEinsatz_anlegen_Clicked(object sender, EventArgs e)
        {
            _mainPage.PushView(new View_Einsaetze_Main(_mainPage, _storeEinsatz));
        }

        private void BtnEinsatz_editieren_Clicked(object sender, EventArgs e)
        {
            _mainPage.PushView(new View_Einsaetze_Main(_mainPage, _storeEinsatz));
        }

        private void BtnDienst_anlegen_Clicked(object sender, EventArgs e)
        {
            _mainPage.PushView(new View_Dienste_Main(_mainPage, _storeDienst));
        }

        private void BtnDienst_editieren_Clicked(object sender, EventArgs e)
        {
            _mainPage.PushView(new View_Dienste_Main(_mainPage, _storeDienst));
        }

        private async void Btn_Einsatzbeteiligung_Export_Clicked(object sender, EventArgs e)
        {
            try
            {
                var einsatz = _ausgewaehlterEinsatz;
                if (einsatz is null)
                {
                    await _mainPage.DisplayAlert("Hinweis", "Bitte zuerst einen Einsatz wählen.", "OK");
                    return;
                }

                // Unlike the Dienst export, the Einsatz number must pass the strict format check
                // before it is used in the request and file name.
                var einsatzNrStr = NormalizeEinsatznummer(einsatz.einsatznummer);
                if (einsatzNrStr is null)
                {
                    await _mainPage.DisplayAlert("Hinweis", "Ungültige Einsatz-Nummer.", "OK");
                    return;
                }

                // The response stream is disposed when the method exits, after it has been copied
                // to disk.
                using var stream = await _mainPage.Api.ExportEinsatzteilnahmenXlsxAsync(einsatzNrStr);

                var fileName = $"Einsatz_{einsatzNrStr}_Teilnahmen.xlsx";
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                var filePath = Path.Combine(folder, fileName);

                // File.Create overwrites an existing export with the same name.
                using (var fs = File.Create(filePath))
                {
                    await stream.CopyToAsync(fs);
                }

                await _mainPage.DisplayAlert("Export", $"Gespeichert: {filePath}", "OK");
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Fehler (Export)", ex.Message, "OK");
            }
        }

        private async void Btn_Dienstbeteiligung_Export_Clicked(object sender, EventArgs e)
        {
            try
            {
                var dienst = _ausgewaehlterDienst;
                if (dienst is null)
                {
                    await _mainPage.DisplayAlert("Hinweis", "Bitte zuerst einen Dienst wählen.", "OK");
                    return;
                }

                // A null number becomes empty and is then rejected by the whitespace check.
                var dienstNr = (dienst.dienstnummer ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(dienstNr))
                {
                    await _mainPage.DisplayAlert("Hinweis", "Ungültige Dienst-Nummer.", "OK");
                    return;
                }

                using var stream = await _mainPage.Api.ExportDienstteilnahmenXlsxAsync(dienstNr);

                // Slashes, backslashes and colons are turned into dashes so the number stays one
                // file name; for example "A/7" becomes "A-7".
                var safeNr = dienstNr.Replace('\\', '-').Replace('/', '-').Replace(':', '-');
                var fileName = $"Dienst_{safeNr}_Teilnahmen.xlsx";
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                var filePath = Path.Combine(folder, fileName);

                using (var fs = File.Create(filePath))
                {
                    await stream.CopyToAsync(fs);
                }

                await _mainPage.DisplayAlert("Export", $"Gespeichert: {filePath}", "OK");
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Fehler (Export)", ex.Message, "OK");
            }
        }

        /// <summary>
        /// Erwartet exakt 10 Ziffern.
        /// Fuehrendes '#' wird akzeptiert.
        /// </summary>
        private static string NormalizeEinsatznummer(string raw)
        {
            // Example: " #0123456789 " trims to "#0123456789", and dropping the leading '#' leaves
            // "0123456789", which passes. TrimStart also removes several leading '#'.
            var t = (raw ?? string.Empty).Trim();
            t = t.TrimStart('#');

            if (t.Length != 10)
                return null;

            // char.IsDigit also accepts Unicode decimal digits outside ASCII, so only the length
            // and digit class are checked here.
            if (!t.All(char.IsDigit))
                return null;

            return t;
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Attaching to a parent needs no work; the rest runs only when the view is removed.
            if (Parent is not null)
                return;

            try
            {
                // Stopping animations first keeps a running slide from writing TranslationX after
                // it is reset below.
                if (SlideTrack != null)
                    SlideTrack.CancelAnimations();
            }
            catch { }

            _isAnimating = false;
            if (SlideTrack != null)
                SlideTrack.TranslationX = 0;
            // Clearing the flag lets the Loaded handler fetch data again when the view is
            // re-attached.
            _loadedOnce = false;
            _loadCts?.Cancel();
            _loadCts = null;
            // Cancelling the refresh makes a pending delay throw OperationCanceledException, which
            // the refresh ignores, or makes a running fetch drop its results.
            _refreshCts?.Cancel();
            _refreshCts = null;
        }
    }
}
