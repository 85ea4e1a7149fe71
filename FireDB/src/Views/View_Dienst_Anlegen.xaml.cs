/*
 * Validates a form for a service entry, joins its date and time pickers into start and end
 * moments, builds a create DTO and sends it through the injected store. Every result and error is
 * shown as an alert on the main page. After a successful save, the form is cleared for the next
 * entry.
 */
using FireDB.Models;
using FireDB.Services;

namespace FireDB.Views;

public partial class View_Dienst_Anlegen : ContentView
{
    private MainPage _mainPage;

    // ID-fähiger Store
    private readonly IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto> _storeDienst;

    /// <summary>
    /// When set, saving takes the update branch instead of creating a new entry.
    /// </summary>
    private string? _editDienstId; // ID für spätere Bearbeitung

    public View_Dienst_Anlegen(MainPage mainPage, IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto> storeDienst)
    {
        InitializeComponent();
        _mainPage = mainPage;
        _storeDienst = storeDienst; // Store von außen injizieren lassen
    }

    /// <summary>
    /// Async void event handler, so each failure the caller should see is turned into an alert
    /// here.
    /// </summary>
    private async void BtnDienst_Anlegen_inDB_Clicked(object sender, EventArgs e)
    {
        // 1. Validierung
        if (string.IsNullOrWhiteSpace(DienstThema_field.Text) || string.IsNullOrWhiteSpace(Dienstleiter_field.Text))
        {
            await _mainPage.DisplayAlert("Fehler", "Datum, Thema und Dienstleiter sind Pflicht", "OK");
            return;
        }

        DateTime start = DienstStartDatum_field.Date!.Value;
        DateTime end = DienstEndDatum_field.Date!.Value;
        TimeSpan startT = DienstStartUhrzeit_field.Time!.Value;
        TimeSpan endT = DienstEndUhrzeit_field.Time!.Value;

        // Start and end are compared as full moments, not by date alone: on the same day, start
        // 18:00 and end 17:00 gives an end before the start and is rejected.
        var startCombined = start.Date + startT;
        var endCombined = end.Date + endT;

        if (endCombined < startCombined)
        {
            await _mainPage.DisplayAlert("Fehler", "Endzeitpunkt liegt vor dem Start.", "OK");
            return;
        }

        // 2. DTO bauen
        var dienstCreateDto = new DienstCreateDto
        {
            dienstnummer = Dienstnummer_field.Text ?? "",
            dienststartdatum = start,
            dienststartuhrzeit = startT,
            dienstenddatum = end,
            dienstenduhrzeit = endT,
            dienstthema = DienstThema_field.Text ?? "",
            dienstart = DienstArt_field.SelectedItem as string ?? "",
            dienstzug = DienstZug_field.SelectedItem as string ?? "",
            dienstgruppe = DienstGruppe_field.SelectedItem as string ?? "",
            dienstleiter = Dienstleiter_field.Text ?? ""
        };

        try
        {
            // A null, empty or whitespace id counts as create mode.
            if (string.IsNullOrWhiteSpace(_editDienstId))
            {
                var result = await _storeDienst.CreateAsync(dienstCreateDto);

                await _mainPage.DisplayAlert("Erfolg", $"Dienst angelegt (id {result.dienstnummer}).", "OK");
            }
            else
            {
                await _mainPage.DisplayAlert("Hinweis", "Update per API noch nicht implementiert.", "OK");
                // Clearing the id returns the form to create mode for the next save.
                _editDienstId = null;
            }

            // Runs only when no exception was thrown, so a failed save keeps the entered values
            // for a retry.
            ResetForm();
        }
        catch (HttpRequestException ex)
        {
            await _mainPage.DisplayAlert("Netzwerkfehler", ex.Message, "OK");
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    // Nach erfolgreichem Speichern alles zurücksetzen
    private void ResetForm()
    {
        Dienstnummer_field.Text = "";
        DienstStartDatum_field.Date = DateTime.Today;
        // Both time pickers restart at the current time of day.
        DienstStartUhrzeit_field.Time = DateTime.Now.TimeOfDay;
        DienstEndDatum_field.Date = DateTime.Today;
        DienstEndUhrzeit_field.Time = DateTime.Now.TimeOfDay;
        DienstThema_field.Text = "";
        DienstArt_field.SelectedItem = "";
        DienstZug_field.SelectedItem = "";
        DienstGruppe_field.SelectedItem = "";
        Dienstleiter_field.Text = "";
    }
}
