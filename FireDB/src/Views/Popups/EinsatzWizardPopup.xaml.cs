/*
 * Runs a three-step popup that records one member's participation in an incident: first a vehicle,
 * then a function, then whether PA was worn. The constructor fills the vehicle picker and shows
 * the first step. Next and Back move `_current`, and `UpdateUi` shows the matching panel. On the
 * last step Next calls `SaveAsync`, which sends one upsert request through `_api`, shows an alert,
 * completes `Completion` with `Saved = true` and closes. Cancel completes `Completion` with `Saved
 * = false`, so a caller can await the popup's outcome.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Dispatching;
using FireDB.Services;

namespace FireDB.Views.Popups
{
    public partial class EinsatzWizardPopup : Popup
    {
        /// <summary>
        /// Service used once, by `SaveAsync`, for the upsert call; the two strings below are copied
        /// into that request unchanged.
        /// </summary>
        private readonly IApiService _api;
        private readonly string _einsatznummer;
        private readonly string _mitgliedUuid;

        /// <summary>
        /// The steps run in this order; Next and Back move one step at a time.
        /// </summary>
        private enum Step { Fahrzeug = 0, Funktion = 1, Pa = 2 }
        private Step _current = Step.Fahrzeug;

        /// <summary>
        /// Item order matches picker indexes, and `SaveAsync` relies on this to map `SelectedIndex`
        /// back to an option.
        /// </summary>
        private readonly ObservableCollection<FahrzeugOption> _fahrzeugOptions = new();
        /// <summary>
        /// A null `FahrzeugKennung` means no vehicle; `ToString` returns `Display`, the text the
        /// picker shows.
        /// </summary>
        private class FahrzeugOption { public string Display { get; init; } = ""; public string? FahrzeugKennung { get; init; } public override string ToString() => Display; }

        /// <summary>
        /// Completed by either save or cancel; `TrySetResult` makes sure only the first outcome
        /// counts.
        /// </summary>
        private readonly TaskCompletionSource<Result> _tcs = new();
        public Task<Result> Completion => _tcs.Task;
        public record Result(bool Saved);

        public EinsatzWizardPopup(IApiService api, string einsatznummer, string mitgliedUuid, IList<FahrzeugDto> fahrzeuge)
        {
            InitializeComponent();

            _api = api;
            _einsatznummer = einsatznummer;
            _mitgliedUuid = mitgliedUuid;

            // The "no vehicle" entry sits at index 0, so the default selection sends a null
            // vehicle identifier.
            _fahrzeugOptions.Add(new FahrzeugOption { Display = "Ohne Fahrzeug", FahrzeugKennung = null });
            foreach (var f in fahrzeuge)
            {
                // For example, type "HLF", identifier "1" and plate "AB-12" display as "HLF • 1
                // (AB-12)".
                _fahrzeugOptions.Add(new FahrzeugOption
                {
                    Display = $"{f.fahrzeug_typ} • {f.fahrzeug_kennung} ({f.fahrzeug_kennzeichen})",
                    FahrzeugKennung = f.fahrzeug_kennung
                });
            }

            // Casting zu IList ist bereits gegeben, da ObservableCollection IList implementiert
            FahrzeugPicker.ItemsSource = _fahrzeugOptions;
            FahrzeugPicker.SelectedIndex = 0;

            UpdateUi();
        }

        /// <summary>
        /// Besides switching panels, this clears the busy indicator and any error, so each step
        /// starts clean.
        /// </summary>
        private void UpdateUi()
        {
            StepFahrzeug.IsVisible = _current == Step.Fahrzeug;
            StepFunktion.IsVisible = _current == Step.Funktion;
            StepPa.IsVisible = _current == Step.Pa;

            TitleLabel.Text = _current switch
            {
                Step.Fahrzeug => "Fahrzeug auswählen",
                Step.Funktion => "Welche Funktion hattest du auf dem Fahrzeug?",
                Step.Pa => "Hast du PA getragen?",
                _ => ""
            };

            BtnBack.IsEnabled = _current != Step.Fahrzeug;
            // The final step relabels Next as the save button.
            BtnNext.Text = _current == Step.Pa ? "Speichern" : "Weiter";
            BtnCancel.IsEnabled = true;

            Busy.IsVisible = Busy.IsRunning = false;
            ErrorLabel.IsVisible = false;
            ErrorLabel.Text = string.Empty;
        }

        /// <summary>
        /// This is an async void event handler, so the try/catch is what keeps an exception from
        /// escaping unobserved.
        /// </summary>
        private async void OnNextClicked(object sender, EventArgs e)
        {
            try
            {
                ErrorLabel.IsVisible = false;

                switch (_current)
                {
                    case Step.Fahrzeug:
                        _current = Step.Funktion;
                        UpdateUi();
                        break;

                    case Step.Funktion:
                        // If no function is selected, the wizard stays on this step and shows an
                        // error.
                        if (!RbFuehrer.IsChecked && !RbMaschinist.IsChecked && !RbMannschaft.IsChecked)
                        {
                            ShowError("Bitte eine Funktion auswählen.");
                            return;
                        }
                        _current = Step.Pa;
                        UpdateUi();
                        break;

                    case Step.Pa:
                        if (!RbPaJa.IsChecked && !RbPaNein.IsChecked)
                        {
                            ShowError("Bitte auswählen, ob PA getragen wurde.");
                            return;
                        }
                        // `SaveAsync` catches its own exceptions, so the outer catch mainly covers
                        // the other branches.
                        await SaveAsync();
                        break;
                }
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        private void OnBackClicked(object sender, EventArgs e)
        {
            if (_current == Step.Fahrzeug) return;
            _current = _current switch
            {
                Step.Funktion => Step.Fahrzeug,
                Step.Pa => Step.Funktion,
                _ => Step.Fahrzeug
            };
            UpdateUi();
        }

        /// <summary>
        /// Collects the answers from the controls, sends them as one upsert, and reports the result
        /// to the user.
        /// </summary>
        private async Task SaveAsync()
        {
            try
            {
                // Disables every button while the request runs, so it cannot be submitted twice or
                // cancelled midway.
                Busy.IsVisible = Busy.IsRunning = true;
                BtnBack.IsEnabled = BtnNext.IsEnabled = false;
                BtnCancel.IsEnabled = false;

                string? fahrzeugKennung = null;
                // `SelectedIndex` is -1 when nothing is selected, and that leaves the identifier
                // null.
                if (FahrzeugPicker.SelectedIndex >= 0)
                    fahrzeugKennung = _fahrzeugOptions[FahrzeugPicker.SelectedIndex].FahrzeugKennung;

                // If several radio buttons were checked, the first in this order wins.
                string? funktion = RbFuehrer.IsChecked ? "Fahrzeugführer"
                                 : RbMaschinist.IsChecked ? "Maschinist"
                                 : RbMannschaft.IsChecked ? "Mannschaft"
                                 : null;
                if (funktion == null)
                {
                    ShowError("Bitte eine Funktion auswählen.");
                    return;
                }

                // The throw inside the conditional lands in the catch below, which shows its
                // message.
                bool pa = RbPaJa.IsChecked ? true :
                          RbPaNein.IsChecked ? false :
                          throw new InvalidOperationException("Bitte PA-Auswahl treffen.");

                var req = new EinsatzteilnahmenUpsertRequest
                {
                    einsatznummer = _einsatznummer,
                    mitglied_id = _mitgliedUuid,
                    fahrzeug_id = null,
                    fahrzeug_kennung = fahrzeugKennung,
                    funktion = funktion,
                    pa_getragen = pa
                };

                int saved = await _api.UpsertEinsatzteilnahmenAsync(req);

                // The message depends on the returned count: above 0 reports that the
                // participation was saved, and 0 reports that nothing changed.
                await ShowAlertAsync("Einsatzbeteiligung", saved > 0 ? "Teilnahme gespeichert." : "Es wurde nichts geändert.", "OK");

                // The result is set before closing, so awaiters of `Completion` see `Saved =
                // true`.
                _tcs.TrySetResult(new Result(true));
                await CloseAsync();
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
                // Buttons come back on so the user can correct the input or retry.
                BtnBack.IsEnabled = BtnNext.IsEnabled = true;
                BtnCancel.IsEnabled = true;
            }
            finally
            {
                Busy.IsVisible = Busy.IsRunning = false;
            }
        }

        /// <summary>
        /// Resets the controls, reports `Saved = false`, and closes the popup.
        /// </summary>
        private async void OnCancel_Clicked(object sender, EventArgs e)
        {
            Busy.IsVisible = Busy.IsRunning = false;
            BtnBack.IsEnabled = true;
            BtnNext.IsEnabled = true;
            BtnCancel.IsEnabled = true;

            _tcs.TrySetResult(new Result(false));
            await CloseAsync();
        }

        /// <summary>
        /// Falls back to an alert when the label is missing; in every case the finally block stops
        /// the busy indicator and re-enables the buttons.
        /// </summary>
        private async void ShowError(string msg)
        {
            try
            {
                if (ErrorLabel != null)
                {
                    ErrorLabel.Text = msg;
                    ErrorLabel.IsVisible = true;
                }
                else
                {
                    await ShowAlertAsync("Fehler", msg, "OK");
                }
            }
            finally
            {
                Busy.IsVisible = Busy.IsRunning = false;
                BtnBack.IsEnabled = BtnNext.IsEnabled = true;
                BtnCancel.IsEnabled = true;
            }
        }

        // ---------- helpers ----------
        private Page? GetHostingPage()
        {
            return UiHost.GetHostPage(this);
        }

        /// <summary>
        /// Returns without showing anything if no hosting page is found, and dispatches to the
        /// page's UI thread when the call comes from another thread.
        /// </summary>
        private async Task ShowAlertAsync(string title, string message, string accept = "OK")
        {
            var page = GetHostingPage();
            if (page is null) return;

            if (page.Dispatcher.IsDispatchRequired)
                await page.Dispatcher.DispatchAsync(() => page.DisplayAlert(title, message, accept));
            else
                await page.DisplayAlert(title, message, accept);
        }
    }
}
