/*
 * Holds the mounting and finalize handlers of the breathing-apparatus build view, plus two nested
 * types for Ortswehr data and search results. Each mount handler picks one part id, sends only
 * that id to ApiMountAsync, and on a non-null result replaces _config. It then reloads the mounted
 * parts and picker filters before refreshing the badges, the finalize button and the traffic
 * light. Finalize only gathers the three part ids, fills default check metadata and opens
 * FinalizePanel; the shown code sends nothing to the API at that step.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Helpers;
using FireDB.Models.AtemschutzModels;
using FireDB.PIM;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FireDB.Views;

public partial class View_PAGeraet_bauen : ContentView, IOverlayAware
{
    /// <summary>
    /// Ortswehr row as read from JSON; ortswehr_id is read through FlexibleStringConverter rather
    /// than the default string handling.
    /// </summary>
    public sealed class OrtswehrReadDto
    {
        [System.Text.Json.Serialization.JsonConverter(typeof(FireDB.Models.AtemschutzModels.FlexibleStringConverter))]
        public string ortswehr_id { get; set; } = default!;
        public string ortswehr_name { get; set; } = default!;
    }

    /// <summary>
    /// Wraps a PAGeraeteReadDto for result lists, passing fields through and deriving a status from
    /// them.
    /// </summary>
    public sealed class PaSearchVm
    {
        public PaSearchVm(PAGeraeteReadDto model) => Model = model;

        public PAGeraeteReadDto Model { get; }

        /// <summary>
        /// Only the id falls back to an empty string; the other pass-through properties may still
        /// be null.
        /// </summary>
        public string pageraet_id => Model.pageraet_id ?? "";
        public string pageraetbarcode => Model.pageraetbarcode;
        public string pag_lastchecker => Model.pag_lastchecker;
        public DateTime? pag_nextcheck => Model.pag_nextcheck;
        public string ortswehr_name => Model.ortswehr_name;
        public bool aktiv => Model.aktiv;

        /// <summary>
        /// Complete only when all three part ids are non-blank; whitespace counts as missing.
        /// </summary>
        public bool IsComplete =>
            !string.IsNullOrWhiteSpace(Model.flasche_id) &&
            !string.IsNullOrWhiteSpace(Model.grundgeraet_id) &&
            !string.IsNullOrWhiteSpace(Model.lungenautomat_id);

        /// <summary>
        /// Inactive wins over completeness: aktiv false with all parts gives "Verbraucht", while
        /// aktiv true without a Lungenautomat gives "Unvollständig".
        /// </summary>
        public string status_text =>
            !aktiv ? "Verbraucht" :
            IsComplete ? "Einsatzbereit" :
            "Unvollständig";

        /// <summary>
        /// Follows status_text branch for branch, so text and colour always match.
        /// </summary>
        public Color status_color =>
            !aktiv ? Colors.Red :
            IsComplete ? Colors.Green :
            Color.FromArgb("#E6A700");

        public bool ShowAssignment => aktiv && IsComplete;

        /// <summary>
        /// The only settable member, empty by default and not filled by this type itself.
        /// </summary>
        public string zugewiesen_label { get; set; } = "";
    }

    private async void OnMountFlascheClicked(object sender, EventArgs e)
    {
        // An explicit _selFlasche wins over the picker; the `as` cast yields null for any picker
        // item that is not a FlaschenReadDto.
        var flaschenId =
            _selFlasche?.flasche_id ??
            (PickerFlasche.SelectedItem as FlaschenReadDto)?.flasche_id;

        if (string.IsNullOrWhiteSpace(flaschenId))
        {
            await DisplayAlert("Hinweis", "Bitte Flasche wählen.", "OK");
            return;
        }

        // Only the Flasche id is passed; the other two part ids go as null.
        var updated = await ApiMountAsync(flascheId: flaschenId, grundgeraetId: null, lungenautomatId: null);
        // A null result ends the handler and leaves _config and the UI unchanged.
        if (updated is null) return;

        // The UI refresh calls run only after both awaited reloads have finished.
        _config = updated;
        await LoadMountedAsync();
        await RefreshPickersFilterAsync();

        UpdateStatusBadges();
        UpdateFinalizeButton();
        EvaluateTrafficLight();
        UpdatePaAktivBadge();

        await DisplayAlert("Montage", $"Flasche '{flaschenId}' montiert.", "OK");
    }

    private async void OnMountGrundgeraetClicked(object sender, EventArgs e)
    {
        // Same selection order and refresh sequence as the Flasche handler, for the Grundgerät.
        var grundgeraetId =
            _selGrundgeraet?.grundgeraet_id ??
            (PickerGrundgeraet.SelectedItem as GrundgeraeteReadDto)?.grundgeraet_id;

        if (string.IsNullOrWhiteSpace(grundgeraetId))
        {
            await DisplayAlert("Hinweis", "Bitte Grundgerät wählen.", "OK");
            return;
        }

        var updated = await ApiMountAsync(flascheId: null, grundgeraetId: grundgeraetId, lungenautomatId: null);
        if (updated is null) return;

        _config = updated;
        await LoadMountedAsync();
        await RefreshPickersFilterAsync();

        UpdateStatusBadges();
        UpdateFinalizeButton();
        EvaluateTrafficLight();
        UpdatePaAktivBadge();

        await DisplayAlert("Montage", $"Grundgerät '{grundgeraetId}' montiert.", "OK");
    }

    private async void OnMountLungenautomatClicked(object sender, EventArgs e)
    {
        // Same pattern again, for the Lungenautomat.
        var lungenautomatId =
            _selLungenautomat?.lungenautomat_id ??
            (PickerLungenautomat.SelectedItem as LungenautomatenReadDto)?.lungenautomat_id;

        if (string.IsNullOrWhiteSpace(lungenautomatId))
        {
            await DisplayAlert("Hinweis", "Bitte Lungenautomat wählen.", "OK");
            return;
        }

        var updated = await ApiMountAsync(flascheId: null, grundgeraetId: null, lungenautomatId: lungenautomatId);
        if (updated is null) return;

        _config = updated;
        await LoadMountedAsync();
        await RefreshPickersFilterAsync();

        UpdateStatusBadges();
        UpdateFinalizeButton();
        EvaluateTrafficLight();
        UpdatePaAktivBadge();

        await DisplayAlert("Montage", $"Lungenautomat '{lungenautomatId}' montiert.", "OK");
    }

    private async void OnFinalizeBuildClicked(object sender, EventArgs e)
    {
        try
        {
            // An id already mounted in _config takes precedence over a different choice in the
            // selection or the picker.
            var flasche =
                _config?.flasche_id ??
                _selFlasche?.flasche_id ??
                (PickerFlasche.SelectedItem as FlaschenReadDto)?.flasche_id;

            var grundgeraet =
                _config?.grundgeraet_id ??
                _selGrundgeraet?.grundgeraet_id ??
                (PickerGrundgeraet.SelectedItem as GrundgeraeteReadDto)?.grundgeraet_id;

            var lungenautomat =
                _config?.lungenautomat_id ??
                _selLungenautomat?.lungenautomat_id ??
                (PickerLungenautomat.SelectedItem as LungenautomatenReadDto)?.lungenautomat_id;

            // All three parts are required; any blank one stops here before any pending state
            // changes.
            if (string.IsNullOrWhiteSpace(flasche) ||
                string.IsNullOrWhiteSpace(grundgeraet) ||
                string.IsNullOrWhiteSpace(lungenautomat))
            {
                await DisplayAlert(
                    "Unvollständig",
                    "Bitte Flasche, Grundgerät und Lungenautomat montieren, bevor du speicherst.",
                    "OK"
                );
                return;
            }

            // Kept for the later save from FinalizePanel.
            _pendingFinalizeFlasche = flasche;
            _pendingFinalizeGrundgeraet = grundgeraet;
            _pendingFinalizeLungenautomat = lungenautomat;

            _metaLastCheck = DateTime.Today;
            // The next check defaults to 180 days from today, and the date picker may change it.
            _metaNextCheck = DateTime.Today.AddDays(180);
            _metaLastChecker = GetDefaultLastchecker();

            LblMetaLastCheck.Text = _metaLastCheck.ToString("dd.MM.yyyy");
            DpMetaNextCheck.Date = _metaNextCheck;
            EntryMetaLastChecker.Text = _metaLastChecker;

            await EnsureOrtswehrLoadedAsync();

            // A first entry is preselected only when the list is non-empty and nothing is selected
            // yet, so an earlier choice stays.
            if (_ortswehren.Count > 0 && PickerMetaOrtswehr.SelectedIndex < 0)
                PickerMetaOrtswehr.SelectedIndex = 0;

            FinalizePanel.IsVisible = true;
        }
        catch (Exception ex)
        {
            // Any exception, including one from loading Ortswehren, shows its message, and the
            // panel is then not opened.
            await DisplayAlert("Fehler (Speichern)", ex.Message, "OK");
        }
    }
}
