/*
 * Provides the panel for assigning equipment within one operation. The constructor stores the
 * context, schema, operation id and refresh callback, and at once starts filling the person
 * picker. Initialize resets the three per-page keyword filters, then starts loading each filter
 * and the lists. None of these tasks is awaited, so they run concurrently after the calls return.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using FireDB.Shared;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

/// <summary>
/// Gemeinsames Inline-Panel zur Uebersicht ueber offene (noch nicht
/// markierte) Karabiner/Geraete/Sonstiges-Elemente im Einsatz. Wird ueber
/// ctx.ShowPopup eingeblendet und kehrt per ctx.HidePopup (oder Abbrechen-
/// Button) wieder zur uebergeordneten Ansicht zurueck.
/// </summary>
public partial class View_AusruestungZuweisung : ContentView
{
    public class OwnerRow
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Only Count carries an explicit JSON name; Name is matched by the serializer's default
        /// naming.
        /// </summary>
        [JsonPropertyName("count")]
        public int Count { get; set; }
    }

    private readonly AppCtx _ctx;
    private readonly Func<Task> _onRefresh;
    public string Schema { get; }
    public int Eid { get; }

    /// <summary>Liste der einsatzleitenden Personen fuer den Zuweisen-Picker.</summary>
    public ObservableCollection<string> PersonenPicker { get; } = new ObservableCollection<string>();

    public View_AusruestungZuweisung(AppCtx ctx, string schema, int eid, Func<Task> onRefresh)
    {
        InitializeComponent();
        _ctx = ctx;
        Schema = schema;
        Eid = eid;
        _onRefresh = onRefresh;
        // The task is discarded, so the constructor returns before PersonenPicker is filled; the
        // entries arrive later.
        _ = LadePersonenPickerListeAsync();
    }

    /// <summary>Hauptschlagwort-Filter je Seite.</summary>
    private string _filterKaraShlw = "0";
    private string _filterGeraeteShlw = "0";
    private string _filterSonstigesShlw = "0";

    public void Initialize()
    {
        _filterKaraShlw = "0";
        // The getter and setter lambdas let the loader read and replace this page's own filter
        // field, which has just been reset to "0".
        _ = LadeShlwFilterAsync(
            getHauptschlagwortId: () => _filterKaraShlw,
            setHauptschlagwortId: v => _filterKaraShlw = v,
            relabel: sgLabelKaraAsync);
        _filterGeraeteShlw = "0";
        _ = LadeShlwFilterAsync(
            getHauptschlagwortId: () => _filterGeraeteShlw,
            setHauptschlagwortId: v => _filterGeraeteShlw = v,
            relabel: sgLabelGeraeteAsync);
        _filterSonstigesShlw = "0";
        _ = LadeShlwFilterAsync(
            getHauptschlagwortId: () => _filterSonstigesShlw,
            setHauptschlagwortId: v => _filterSonstigesShlw = v,
            relabel: sgLabelSonstigesAsync);
        _ = LadeListenAsync();
    }

    /// <summary>Laedt die "Personen des Einsatzes" und befuellt den Zuweisen-Picker. Gleiche Quelle wie Tagebuch/PersonenTab.</summary>
    private async Task LadePersonenPickerListeAsync()
    {
        try
        {
            var ld = await _ctx.GetJsonAsync<List<LeiterDto>>($"/api/t/{Schema}/einsatz/{Eid}/einsatzleiter");
            // The picker is cleared only after the first request succeeds; if that request throws,
            // the previous entries remain.
            PersonenPicker.Clear();
            // Entries with a higher einsatzleiter value come first, then later von values; blank
            // names are skipped.
            if (ld != null && ld.Count > 0)
                foreach (var n in ld.OrderByDescending(x => x.einsatzleiter).ThenByDescending(x => x.von).Select(x => x.lname).Where(s => !string.IsNullOrWhiteSpace(s)))
                    PersonenPicker.Add(n!);
            else
            {
                // This fallback runs when the leader list is null or empty. It uses the
                // operation's persons ordered by nr, and a null result counts as empty.
                var p = await _ctx.GetJsonAsync<List<FahrzeugPersonDto>>($"/api/t/{Schema}/personen?eid={Eid}");
                foreach (var n in (p ?? new()).OrderBy(x => x.nr).Select(x => x.name).Where(s => !string.IsNullOrWhiteSpace(s)))
                    PersonenPicker.Add(n);
            }
        }
        catch (Exception ex) { Debug.WriteLine($"[AZ_LP] {ex.Message}"); }
    }
}
