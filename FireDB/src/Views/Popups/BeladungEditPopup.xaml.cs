/*
 * Shows a popup for creating or editing one Beladung item and reports through its bool result
 * whether something was saved. ForCreate and ForEdit build it through the private constructor,
 * fill the fields and set up the compartment picker. On save, the inputs are checked, turned into
 * a create or update DTO and sent to BeladungStore, and the popup then closes with true. Cancel
 * closes it with false without touching the store. The shared _isClosing flag stops either button
 * from acting once a close has been scheduled.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Models;
using FireDB.Services;
using System.Globalization;
using System.Linq;

namespace FireDB.Views.Popups;

public partial class BeladungEditPopup : Popup<bool>
{
    /// <summary>
    /// Used only as the host for alert dialogs during validation and error reporting.
    /// </summary>
    private readonly MainPage _mainPage;
    private readonly BeladungStore _store;

    /// <summary>
    /// Chooses between UpdateAsync and CreateAsync on save; _editId is Guid.Empty and unused when
    /// this is false.
    /// </summary>
    private readonly bool _isEdit;
    private readonly Guid _editId;
    /// <summary>
    /// Never null, because the constructor turns null into an empty string, which the save check
    /// then rejects.
    /// </summary>
    private readonly string _fahrzeugId;

    /// <summary>
    /// Becomes true once a close is dispatched, so later clicks on either button return at once
    /// instead of saving again or closing twice.
    /// </summary>
    private bool _isClosing;

    /// <summary>
    /// Private, so every instance comes from a factory that sets the header and field values after
    /// InitializeComponent.
    /// </summary>
    private BeladungEditPopup(MainPage mainPage, BeladungStore store, bool isEdit, Guid editId, string fahrzeugId)
    {
        InitializeComponent();
        _mainPage = mainPage;
        _store = store;

        _isEdit = isEdit;
        _editId = editId;
        _fahrzeugId = fahrzeugId ?? "";
    }

    /// <summary>
    /// The count starts at "1" and all other fields are empty; defaultSelectedFach preselects a
    /// compartment only if it appears in the list.
    /// </summary>
    public static BeladungEditPopup ForCreate(MainPage mainPage, BeladungStore store, string fahrzeugId, List<string> geraetefaechers, string? defaultSelectedFach = null)
    {
        var p = new BeladungEditPopup(mainPage, store, isEdit: false, editId: Guid.Empty, fahrzeugId: fahrzeugId);
        p.LblHeader.Text = "Beladung - Neu anlegen";

        p.EntName.Text = "";
        p.EntHersteller.Text = "";
        p.EntTyp.Text = "";
        p.EntAnzahl.Text = "1";
        p.EntPruefdatum.Text = "";
        p.EntAblaufdatum.Text = "";
        p.SwEb.IsToggled = false;
        p.EntGroesse.Text = "";
        p.EntFreitext.Text = "";

        p.SetupFachPicker(geraetefaechers, defaultSelectedFach);
        return p;
    }

    public static BeladungEditPopup ForEdit(MainPage mainPage, BeladungStore store, BeladungItemReadDto dto, List<string> geraetefaechers)
    {
        // A null fahrzeug_id becomes an empty string, so saving this edit fails the vehicle id
        // check.
        var p = new BeladungEditPopup(mainPage, store, isEdit: true, editId: dto.beladung_id, fahrzeugId: dto.fahrzeug_id ?? "");
        p.LblHeader.Text = "Beladung - Bearbeiten";

        p.EntName.Text = dto.beladung_name ?? "";
        p.EntHersteller.Text = dto.beladung_hersteller ?? "";
        p.EntTyp.Text = dto.beladung_typ ?? "";
        p.EntAnzahl.Text = dto.beladung_anzahl.ToString(CultureInfo.InvariantCulture);
        // Dates are written as yyyy-MM-dd, the only format ParseDate accepts, so unchanged dates
        // save without error.
        p.EntPruefdatum.Text = dto.beladung_pruefdatum?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
        p.EntAblaufdatum.Text = dto.beladung_ablaufdatum?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
        p.SwEb.IsToggled = dto.beladung_eb;
        p.EntGroesse.Text = dto.beladung_groesse ?? "";
        p.EntFreitext.Text = dto.beladung_freitext ?? "";

        p.SetupFachPicker(geraetefaechers, dto.beladung_geraetefach);
        return p;
    }

    private void SetupFachPicker(List<string> faecher, string? selected)
    {
        // Trims entries, drops blanks and removes case-insensitive duplicates before sorting, so
        // [" A ", "a", "", "B"] becomes ["A", "B"].
        var normalized = (faecher ?? new List<string>())
            .Select(x => (x ?? "").Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();

        // The placeholder always sits at index 0, so index 0 means no compartment; GetSelectedFach
        // maps it back to an empty string.
        var withEmpty = new List<string> { "(kein Fach)" };
        withEmpty.AddRange(normalized);

        PickerEntFach.ItemsSource = withEmpty;

        // Auswahl setzen
        if (!string.IsNullOrWhiteSpace(selected))
        {
            var idx = withEmpty.FindIndex(x => string.Equals(x, selected.Trim(), StringComparison.OrdinalIgnoreCase));
            // A selection missing from the list, such as a compartment no longer offered, falls
            // back to the placeholder.
            PickerEntFach.SelectedIndex = idx >= 0 ? idx : 0;
        }
        else
        {
            PickerEntFach.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Returns an empty string for no selection or the placeholder; otherwise returns the trimmed
    /// item.
    /// </summary>
    private string GetSelectedFach()
    {
        var sel = PickerEntFach.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(sel)) return "";
        if (string.Equals(sel, "(kein Fach)", StringComparison.OrdinalIgnoreCase)) return "";
        return sel.Trim();
    }

    private static DateTime? ParseDate(string? s)
    {
        s = (s ?? "").Trim();
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Exact match only: "2024-3-5" or a date with a time part fails. A failed parse gives
        // null; OnSaveClicked then shows an alert and saves nothing.
        if (!DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return null;
        return d.Date;
    }

    /// <summary>
    /// Checks run in order and stop at the first failure: name, vehicle id, count, dates. Nothing
    /// is saved unless all of them pass.
    /// </summary>
    private async void OnSaveClicked(object sender, EventArgs e)
    {
        // Ignores clicks after a close has been scheduled.
        if (_isClosing) return;

        try
        {
            var name = (EntName.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                await _mainPage.DisplayAlert("Beladung", "Name ist Pflicht.", "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(_fahrzeugId))
            {
                await _mainPage.DisplayAlert("Beladung", "fahrzeug_id fehlt.", "OK");
                return;
            }

            // Anzahl
            var anzStr = (EntAnzahl.Text ?? "").Trim();
            // An empty field keeps the default of 1. With "abc", TryParse fails and the alert
            // fires; "-2" parses but is rejected below; "0" is allowed.
            int anzahl = 1;
            if (!string.IsNullOrWhiteSpace(anzStr) &&
                !int.TryParse(anzStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out anzahl))
            {
                await _mainPage.DisplayAlert("Beladung", "Anzahl ist ungültig.", "OK");
                return;
            }
            if (anzahl < 0)
            {
                await _mainPage.DisplayAlert("Beladung", "Anzahl darf nicht negativ sein.", "OK");
                return;
            }

            var pruef = ParseDate(EntPruefdatum.Text);
            var ablauf = ParseDate(EntAblaufdatum.Text);
            // ParseDate returns null for both empty and bad input, so the raw text tells them
            // apart: empty stores null, while "2024-13-01" is non-empty with a null result and
            // triggers the alert.
            if ((pruef == null && !string.IsNullOrWhiteSpace(EntPruefdatum.Text)) ||
                (ablauf == null && !string.IsNullOrWhiteSpace(EntAblaufdatum.Text)))
            {
                await _mainPage.DisplayAlert("Beladung", "Datum ist ungültig (Format: JJJJ-MM-TT).", "OK");
                return;
            }
            var fach = GetSelectedFach();

            if (_isEdit)
            {
                var upd = new BeladungItemUpdateDto
                {
                    beladung_name = name,
                    beladung_hersteller = (EntHersteller.Text ?? "").Trim(),
                    beladung_typ = (EntTyp.Text ?? "").Trim(),
                    beladung_anzahl = anzahl,
                    beladung_pruefdatum = pruef,
                    beladung_ablaufdatum = ablauf,
                    beladung_eb = SwEb.IsToggled,
                    beladung_groesse = (EntGroesse.Text ?? "").Trim(),
                    beladung_geraetefach = fach,
                    beladung_freitext = (EntFreitext.Text ?? "").Trim()
                };

                // The update DTO has no vehicle id, so an edit cannot move the item to another
                // vehicle.
                await _store.UpdateAsync(_editId.ToString(), upd);
            }
            else
            {
                var create = new BeladungItemCreateDto
                {
                    fahrzeug_id = _fahrzeugId,
                    beladung_name = name,
                    beladung_hersteller = (EntHersteller.Text ?? "").Trim(),
                    beladung_typ = (EntTyp.Text ?? "").Trim(),
                    beladung_anzahl = anzahl,
                    beladung_pruefdatum = pruef,
                    beladung_ablaufdatum = ablauf,
                    beladung_eb = SwEb.IsToggled,
                    beladung_groesse = (EntGroesse.Text ?? "").Trim(),
                    beladung_geraetefach = fach,
                    beladung_freitext = (EntFreitext.Text ?? "").Trim()
                };

                await _store.CreateAsync(create);
            }

            // Set before the close is dispatched so that clicks arriving while the close is
            // pending are ignored.
            _isClosing = true;
            MainThread.BeginInvokeOnMainThread(() => CloseAsync(result: true));
        }
        catch (Exception ex)
        {
            // Store or other errors are shown as an alert and the popup stays open; _isClosing is
            // still false, so the user can try saving again.
            await _mainPage.DisplayAlert("Beladung", ex.Message, "OK");
        }
    }

    private void OnCancelClicked(object sender, EventArgs e)
    {
        if (_isClosing) return;
        _isClosing = true;
        // Closes with false, so the caller can tell that nothing was saved.
        Dispatcher.Dispatch(() => CloseAsync(false));
    }
}
