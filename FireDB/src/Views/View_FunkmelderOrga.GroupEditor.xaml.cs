/*
 * Code-behind for a view that organises radio pagers (Funkmelder) and their groups. It lists
 * groups from the shared FounkmelderGl collection and single pagers fetched through PimGl, and it
 * lets the user create, edit or reset either kind. EditingGruppe and SelectedEinzelFunkmelder
 * exclude each other: setting one to a value clears the other. Whenever that switch happens,
 * FounkmelderGl.Instance.ShowFunkmelderOrga is updated and OnCloseRequested is raised. Destructive
 * actions first ask for confirmation, then reload the list and raise change notices for the
 * computed properties that depend on it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using System.Text.Json;
using System.Text.Json.Serialization;
using FireDB.Models;
using FireDB.Client;
using FireDB.Shared;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using FireDB.Models;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
namespace FireDB.Views;

public partial class View_FunkmelderOrga : ContentView, IOverlayAware
{
	/// <summary>
	/// The collection is owned by FounkmelderGl.Instance, so adding to it here is visible wherever
	/// that shared instance is bound.
	/// </summary>
	public ObservableCollection<FunkmelderGruppeReadDto> FunkmelderGruppen => FounkmelderGl.Instance.AlleFunkmelderGruppen;
	/// <summary>
	/// The view cleans and refills this same instance rather than replacing it, so bindings to
	/// FunkmelderListe keep working.
	/// </summary>
	ObservableCollection<FunkmelderReadDto> _funkmelderListe = new();
	public ObservableCollection<FunkmelderReadDto> FunkmelderListe => _funkmelderListe;

    public new event EventHandler? OnCloseRequested;

    public View_FunkmelderOrga()
	{
		// BindingContext is the view itself, so the XAML binds straight to these properties. The
		// load is started without awaiting it, so the list fills in only after the constructor has
		// returned.
		InitializeComponent();
		BindingContext = this;
        LoadFunkmelderAsync();
    }

	private FunkmelderGruppeReadDto? _selectedFunkmelderGruppe;
	public FunkmelderGruppeReadDto? SelectedFunkmelderGruppe
	{
		get => _selectedFunkmelderGruppe;
        set
        {
            // No equality check here, so assigning the same group still raises all three notices.
            _selectedFunkmelderGruppe = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(FunkmelderAdresse));
            OnPropertyChanged(nameof(FunkmelderGruppenHatenAenderungen));
        }
    }

    public FunkmelderGruppeReadDto? FunkmelderAdresse => SelectedFunkmelderGruppe;

    private FunkmelderReadDto? _selectedEinzelFunkmelder;
    public FunkmelderReadDto? SelectedEinzelFunkmelder
    {
        get => _selectedEinzelFunkmelder;
        set
        {
            // Skipping an equal value keeps the null branch below from closing the overlay twice.
            if (_selectedEinzelFunkmelder == value)
                return;
            _selectedEinzelFunkmelder = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(EinzelFunkmelderHatAenderungen));
            OnPropertyChanged(nameof(EinzelAenderungenForSelected));
            // Wenn Auswahl aufgehoben wird, Popup verlassen
            if (_selectedEinzelFunkmelder is null)
            {
                FounkmelderGl.Instance.ShowFunkmelderOrga = false;
                OnCloseRequested?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                EditingGruppe = null;
            }
        }
    }
    /// <summary>
    /// This is computed on every read, so changes inside the collection do not notify it;
    /// SelectedFunkmelderGruppe raises its notice instead.
    /// </summary>
    public bool FunkmelderGruppenHatenAenderungen => FunkmelderGruppen.Any(x => x.hat_aenderungen == 1);

    // Änderungsstatus für einzelne Funkmelder
    public bool EinzelFunkmelderHatAenderungen => FunkmelderListe.Any(f => f.hat_aenderungen == 1);

    private FunkmelderGruppeReadDto? _editingGruppe;
    public FunkmelderGruppeReadDto? EditingGruppe
    {
        get => _editingGruppe;
        set
        {
            // The equality guard stops repeated close events when null is assigned while nothing
            // is being edited.
            if (_editingGruppe == value)
                return;
            _editingGruppe = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedFunkmelderGruppe));
            if (_editingGruppe is not null)
            {
                var zeitpunkt = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                App.Logger?.LogTrace($"{zeitpunkt} EditingGruppe gesetzt auf '{_editingGruppe.gruppe_name}' ({_editingGruppe.gruppe_id}) – Schalter: {_editingGruppe.FounkmelderGruppe_active}");
            }
            if (_editingGruppe is null)
            {
                FounkmelderGl.Instance.ShowFunkmelderOrga = false;
                OnCloseRequested?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // The backing field is cleared directly, not through the property. The
                // SelectedEinzelFunkmelder setter would treat null as a close request and undo the
                // switch to group editing.
                _selectedEinzelFunkmelder = null;
                OnPropertyChanged(nameof(SelectedEinzelFunkmelder));
                OnPropertyChanged(nameof(EinzelAenderungenForSelected));
            }
        }
    }



    /// <summary>
    /// Records whether the current edit came from the new-group button; every click handler resets
    /// it.
    /// </summary>
    bool isNewGruppe = false;
    private void NeueFunkmelderGruppe_clicked(object sender, EventArgs e)
    {
        isNewGruppe = true;
        // The dummy is added to the list before editing starts, so it shows up as a row at once.
        var newGroup = FounkmelderGl.Instance.CreateNewGruppeDummy();
        FunkmelderGruppen.Add(newGroup);
        EditingGruppe = newGroup;
    }

    private void FunkmelderGroup_clicked(object sender, EventArgs e)
    {
        isNewGruppe = false;
        if (sender is CheckBox checkBox)
        {
            // The row's BindingContext carries the group it displays.
            if (checkBox.BindingContext is FunkmelderGruppeReadDto gruppe)
            {
                EditingGruppe = gruppe;
            }
        }
    }

    private void EditGroup_clicked(object sender, EventArgs e)
    {
        isNewGruppe = false;
        if (sender is Button button)
        {
            if (button.BindingContext is FunkmelderGruppeReadDto gruppe)
            {
                EditingGruppe = gruppe;
            }
        }
    }

    private async void DeleteGroup_clicked(object sender, EventArgs e)
    {
        if (sender is not Button button || button.BindingContext is not FunkmelderGruppeReadDto gruppe)
            return;


        bool confirm = await this.CurrentPage.DisplayAlert(
            "Änderungen verwerfen",
            "Möchten Sie alle Anpassungen in dieser Gruppe löschen und zurücksetzen?",
            "Ja", "Nein");

        if (!confirm)
            return;

        // The list is not reloaded here, unlike the single-pager reset.
        await FounkmelderGl.Instance.DeleteFunkmelderGroupAsync(gruppe);
    }

    private async void FunkmelderEinzel_clicked(object sender, EventArgs e)
    {
        isNewGruppe = false;
        if (sender is CheckBox checkBox)
        {
            if (checkBox.BindingContext is FunkmelderReadDto f)
                await OpenEinzelPopupAsync(f);
        }
    }
    private async void EditEinzel_clicked(object sender, EventArgs e)
    {
        isNewGruppe = false;
        if (sender is Button button)
        {
            if (button.BindingContext is FunkmelderReadDto f)
                await OpenEinzelPopupAsync(f);
        }
    }

    private async void DeleteEinzel_clicked(object sender, EventArgs e)
    {
        if (sender is not Button button || button.BindingContext is not FunkmelderReadDto f)
            return;

        bool confirm = await this.CurrentPage.DisplayAlert(
            "Änderungen verwerfen",
            "Möchten Sie alle Anpassungen an diesem Funkmelder löschen und zurücksetzen?",
            "Ja", "Nein");

        if (!confirm)
            return;

        // Any exception from the restore is shown as a single alert. The reload below runs either
        // way, so the list matches the local data after a partial failure too.
        try
        {
            App.Logger?.LogTrace($"EditEinzel_clicked: Starte Herstelle lokale DB für funk_id={f.funk_id}");
            await FireDB.Client.FireDBClient.RestoreFromFireDatabaseAsync(f.funk_id);
        }
        catch

        {
            await this.CurrentPage.DisplayAlert("Fehler", "Beim Herstellen des Funkmelders ist ein Fehler aufgetreten.", "OK");
        }

        // Funkmelderliste erneut laden
        await LoadFunkmelderAsync();
        // The change notices are raised again after the reload.
        OnPropertyChanged(nameof(EinAnzeigeAenderungsListe));
    }

    /// <summary>
    /// Same steps as DeleteEinzel_clicked: confirm, restore by funk_id, then reload.
    /// </summary>
    private async void DeleteAllFunk_clicked(object sender, EventArgs e)
    {
        if (sender is not Button button || button.BindingContext is not FunkmelderReadDto f)
            return;

        bool confirm = await this.CurrentPage.DisplayAlert(
            "Änderungen verwerfen",
            "Möchten Sie alle Anpassungen an diesem Funkmelder löschen und zurücksetzen?",
            "Ja", "Nein");

        if (!confirm)
            return;

        try
        {
            App.Logger?.LogTrace($"EditEinzel_clicked: Starte Herstelle lokale DB für funk_id={f.funk_id}");
            await FireDB.Client.FireDBClient.RestoreFromFireDatabaseAsync(f.funk_id);
        }
        catch

        {
            await this.CurrentPage.DisplayAlert("Fehler", "Beim Herstellen des Funkmelders ist ein Fehler aufgetreten.", "OK");
        }

        // Funkmelderliste erneut laden
        await LoadFunkmelderAsync();
        OnPropertyChanged(nameof(EinAnzeigeAenderungsListe));
    }

    private async Task OpenEinzelPopupAsync(FunkmelderReadDto funk)
    {
        var zeitpunkt = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
        App.Logger?.LogTrace($"{zeitpunkt}, OpenEinzelPopupAsync wird ausgeführt. Funk: {funk.funk_id}, Von Einsatz {funk.einsatz_id}");
        // A locally added pager with the same funk_id is preferred over the fetched row, so
        // pending local edits are shown.
        var localFunk = PimGl.Instance.FunkmelderLocalAdd.FirstOrDefault(x => x.funk_id == funk.funk_id);
        if (localFunk is not null)
            funk = localFunk;
        // Order matters. If a group was being edited, this assignment clears EditingGruppe, which
        // sets ShowFunkmelderOrga to false. The next line then sets it back to true.
        SelectedEinzelFunkmelder = funk;
        FounkmelderGl.Instance.ShowFunkmelderOrga = true;
        OnCloseRequested?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Callers await this method, so their follow-up notices come after the list has been refilled.
    /// </summary>
    private async Task LoadFunkmelderAsync()
    {
        var funkmelder = await PimGl.Instance.FetchFunkmelderForOrgaAsync();
        _funkmelderListe.Clear();
        foreach (var f in funkmelder)
        {
            _funkmelderListe.Add(f);
        }
        // Benachrichtigen, dass sich die Anzeige der Änderungen geändert haben kann
        OnPropertyChanged(nameof(FunkmelderListe));
        OnPropertyChanged(nameof(EinzelFunkmelderHatAenderungen));
        OnPropertyChanged(nameof(EinAnzeigeAenderungsListe));
    }
    /// <summary>
    /// Returns an empty array when nothing is selected or hat_aenderungen is not 1. Otherwise it
    /// builds a new list on each read, holding the PimGl change entries whose funk_id matches. For
    /// example, a selected pager with funk_id 7 and the flag set gets only the entries for 7.
    /// </summary>
    public IReadOnlyList<EinAnzeigeAenderungsDto> EinzelAenderungenForSelected
    {
        get
        {
            var sel = SelectedEinzelFunkmelder;
            if (sel is null || sel.hat_aenderungen != 1)
                return Array.Empty<EinAnzeigeAenderungsDto>();
            return PimGl.Instance.EinAnzeigeAenderungs
                .Where(x => x.funk_id == sel.funk_id)
                .ToList();
        }
    }
}
