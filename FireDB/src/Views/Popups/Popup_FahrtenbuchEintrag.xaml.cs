/*
 * Shows a form for one logbook entry of a vehicle and closes with a FahrtenbuchCreateDto, or with
 * null on cancel. The constructor fills in today's date, the current time, the starting kilometres
 * and the first purpose, fills in the destination, and then starts loading the machinist list
 * without awaiting it. The driver is either picked from that list, which supplies a member ID, or
 * typed as free text when the external-driver box is checked. Saving validates the fields in
 * order, shows the first error through the host page, and otherwise builds the DTO and closes.
 */
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Services;
using Microsoft.Maui.Graphics;

namespace FireDB.Views.Popups
{
    public partial class Popup_FahrtenbuchEintrag : CommunityToolkit.Maui.Views.Popup<FahrtenbuchCreateDto>
    {
        private readonly string _fahrzeugId;
        private readonly string _defaultEinsatzId;
        /// <summary>
        /// Used twice: as the prefilled destination for "Einsatzfahrt" and as the DTO's
        /// einsatz_snapshot for that purpose.
        /// </summary>
        private readonly string _defaultEinsatzSnapshot;
        /// <summary>
        /// Serves as the driver picker's ItemsSource, and its Count drives the status text in both
        /// the loader and ApplyFahrerMode.
        /// </summary>
        private readonly List<FahrtenbuchMaschinistDto> _maschinisten = new();
        /// <summary>
        /// While true, PkZweck_SelectedIndexChanged skips the destination prefill, so setting
        /// SelectedIndex in the constructor does not fill the destination early; the constructor
        /// calls ApplyFahrtzielPrefill itself once the flag is cleared.
        /// </summary>
        private bool _isInitializing;

        public Popup_FahrtenbuchEintrag(
            string fahrzeugId,
            int defaultKmBeginn,
            string defaultFahrtziel,
            string defaultEinsatzId,
            string defaultEinsatzSnapshot)
        {
            InitializeComponent();

            _fahrzeugId = fahrzeugId;
            _defaultEinsatzId = defaultEinsatzId;
            _defaultEinsatzSnapshot = defaultEinsatzSnapshot;

            _isInitializing = true;

            DpDatum.Date = DateTime.Today;
            TpStartzeit.Time = DateTime.Now.TimeOfDay;
            TpEndzeit.Time = DateTime.Now.TimeOfDay;

            // Start and end kilometres begin equal, so the distance starts at 0.
            EntKmBeginn.Text = defaultKmBeginn.ToString();
            EntKmEnde.Text = defaultKmBeginn.ToString();
            EntKmDiff.Text = "0";

            EntFahrer.Text = "";

            // Runs before the list has loaded, so in picker mode the status reads "none found"
            // until LoadMaschinistenAsync replaces it.
            ApplyFahrerMode();

            PkZweck.SelectedIndex = 0;

            _isInitializing = false;

            ApplyFahrtzielPrefill();
            // Not awaited; the loader catches its own exceptions and reports the outcome only
            // through LblFahrerStatus.
            _ = LoadMaschinistenAsync();
        }

        private async Task LoadMaschinistenAsync()
        {
            try
            {
                var store = ServiceHelper.GetRequiredService<FahrtenbuchStore>();
                var list = await store.GetMaschinistenAsync();

                _maschinisten.Clear();
                // Entries with a blank mitglied_id are dropped, so every pickable driver carries a
                // member ID, and the rest are sorted by display name.
                _maschinisten.AddRange(list
                    .Where(x => !string.IsNullOrWhiteSpace(x.mitglied_id))
                    .OrderBy(x => x.anzeigename));

                // Reassigning the same list instance needs the null step first, so that the picker
                // treats it as a new source and reads the items again.
                PkFahrer.ItemsSource = null;
                PkFahrer.ItemsSource = _maschinisten;

                LblFahrerStatus.Text = _maschinisten.Count == 0
                    ? "Keine Maschinisten mit Führerschein C gefunden."
                    : $"{_maschinisten.Count} Maschinisten verfügbar.";
            }
            catch
            {
                LblFahrerStatus.Text = "Maschinisten konnten nicht geladen werden.";
            }
        }

        private void AnyKm_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Unparsable text counts as 0. For example, start 1200 and end 1275 shows 75, while
            // end 1150 is clamped to 0 instead of showing -50.
            int.TryParse(EntKmBeginn.Text, out int kmBeginn);
            int.TryParse(EntKmEnde.Text, out int kmEnde);

            EntKmDiff.Text = Math.Max(0, kmEnde - kmBeginn).ToString();
        }

        private void PkZweck_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_isInitializing)
                return;

            ApplyFahrtzielPrefill();
        }

        private void CbExternerFahrer_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            ApplyFahrerMode();
        }

        private void ApplyFahrerMode()
        {
            bool externerFahrer = CbExternerFahrer.IsChecked;

            PkFahrer.IsVisible = !externerFahrer;
            EntFahrer.IsVisible = externerFahrer;

            // External mode clears the picker selection, so a driver picked earlier cannot leak
            // into the save.
            if (externerFahrer)
            {
                PkFahrer.SelectedItem = null;
                EntFahrer.IsReadOnly = false;
                EntFahrer.Focus();
                LblFahrerStatus.Text = "Externer Fahrer wird ohne Mitglied-ID gespeichert.";
                return;
            }

            // Switching back to the picker throws away any typed external name.
            EntFahrer.Text = "";
            EntFahrer.IsReadOnly = true;

            LblFahrerStatus.Text = _maschinisten.Count == 0
                ? "Keine Maschinisten mit Führerschein C gefunden."
                : $"{_maschinisten.Count} Maschinisten verfügbar.";
        }

        private void ApplyFahrtzielPrefill()
        {
            string zweck = PkZweck.SelectedItem?.ToString() ?? "";

            // Only "Einsatzfahrt" and "Gewöhnungsfahrt" yield text. Every other value clears the
            // field, so changing the purpose overwrites whatever destination was typed.
            EntFahrtziel.Text = zweck switch
            {
                "Einsatzfahrt" => _defaultEinsatzSnapshot ?? "",
                "Gewöhnungsfahrt" => "Musterstadt",
                "Ausbildungsdienst" => "",
                "Jugendfeuerwehr" => "",
                "Werkstattfahrt" => "",
                _ => ""
            };
        }

        private void BtnAbbrechen_Clicked(object sender, EventArgs e)
        {
            Dispatcher.Dispatch(async () =>
            {
                await CloseAsync(null);
            });
        }

        private async void BtnSpeichern_Clicked(object sender, EventArgs e)
        {
            // Each check shows its message and returns, leaving the popup open. Equal start and
            // end kilometres pass.
            if (!int.TryParse(EntKmBeginn.Text, out int kmBeginn))
            {
                await ShowError("Kilometerstand Fahrtbeginn ist ungültig.");
                return;
            }

            if (!int.TryParse(EntKmEnde.Text, out int kmEnde))
            {
                await ShowError("Kilometerstand Fahrtende ist ungültig.");
                return;
            }

            if (kmEnde < kmBeginn)
            {
                await ShowError("Kilometerstand Fahrtende darf nicht kleiner als Fahrtbeginn sein.");
                return;
            }

            // Only string picker items are accepted as a purpose.
            if (PkZweck.SelectedItem is not string zweck || string.IsNullOrWhiteSpace(zweck))
            {
                await ShowError("Bitte einen Fahrtzweck auswählen.");
                return;
            }

            string fahrerName;
            string? fahrerMitgliedId = null;

            if (CbExternerFahrer.IsChecked)
            {
                // External drivers are stored by name only, so fahrerMitgliedId stays null.
                fahrerName = (EntFahrer.Text ?? "").Trim();
            }
            else
            {
                if (PkFahrer.SelectedItem is not FahrtenbuchMaschinistDto maschinist)
                {
                    await ShowError("Bitte einen Fahrer aus der Maschinistenliste auswählen oder 'Externer Fahrer' aktivieren.");
                    return;
                }

                fahrerName = (maschinist.anzeigename ?? "").Trim();
                fahrerMitgliedId = (maschinist.mitglied_id ?? "").Trim();

                // A picked driver's ID must also parse as a Guid.
                if (string.IsNullOrWhiteSpace(fahrerMitgliedId) || !Guid.TryParse(fahrerMitgliedId, out _))
                {
                    await ShowError("Der ausgewählte Fahrer hat keine gültige Mitglied-ID.");
                    return;
                }
            }

            if (string.IsNullOrWhiteSpace(fahrerName))
            {
                await ShowError("Bitte den Fahrer angeben.");
                return;
            }

            // The start time is added to the chosen date for datum_uhrzeit and also formatted as
            // text.
            TimeSpan startTime = TpStartzeit.Time.Value;
            TimeSpan endTime = TpEndzeit.Time.Value;

            // For example, a start time of 7:05 gives uhrzeit_start "07:05". The einsatz ID and
            // snapshot are only set when the purpose is "Einsatzfahrt".
            var dto = new FahrtenbuchCreateDto
            {
                fahrzeug_id = _fahrzeugId,
                datum_uhrzeit = DpDatum.Date.Value.Date + startTime,
                uhrzeit_start = $"{startTime.Hours:D2}:{startTime.Minutes:D2}",
                uhrzeit_ende = $"{endTime.Hours:D2}:{endTime.Minutes:D2}",
                kilometer_beginn = kmBeginn,
                kilometer_ende = kmEnde,
                zweck = zweck,
                fahrtziel = (EntFahrtziel.Text ?? "").Trim(),
                fahrer_mitglied_id = fahrerMitgliedId,
                fahrer_name_snapshot = fahrerName,
                einsatz_id = zweck == "Einsatzfahrt" ? _defaultEinsatzId : null,
                einsatz_snapshot = zweck == "Einsatzfahrt" ? _defaultEinsatzSnapshot : null,
                created_by = "MAUI-Client"
            };

            // Closing is queued on the dispatcher rather than awaited inside the click handler,
            // just as in BtnAbbrechen_Clicked.
            Dispatcher.Dispatch(async () =>
            {
                await CloseAsync(dto);
            });
        }

        private async Task ShowError(string text)
        {
            // When no host page is found, the message is dropped silently and the popup stays
            // open.
            var page = UiHost.GetHostPage(this);
            if (page != null)
                await page.DisplayAlert("Fehler", text, "OK");
        }
    }
}
