/*
 * Shows the current Dienst and Einsatz, lets the user switch either one through search popups, and
 * records a usage entry with a chosen Geraet and Maske. The two selection fields are filled by the
 * load methods on startup and replaced by search picks. The assignment buttons read those fields
 * before posting. A button click checks its field, awaits OpenPaPopupAsync, which loads active
 * Geraete and Masken and turns the popup's events into one awaited result. It then posts a payload
 * that also carries the session's member UUID. Every error is shown to the user as an alert rather
 * than thrown.
 */
using CommunityToolkit.Maui.Extensions;
using FireDB.Models;
using FireDB.Models.AtemschutzModels;
using FireDB.Services;
using FireDB.Views.Popups;
using System.Net.Http.Json;
using System.Text.Json;

namespace FireDB.Views;

public partial class View_Atemschutz : ContentView
{
    /// <summary>
    /// The host page provides the Api wrapper, CreateApiClient, popup display and alerts; every
    /// server call and message in this view goes through it.
    /// </summary>
    private readonly MainPage _mainPage;

    /// <summary>
    /// Selected Dienst; null until LoadAktuellenDienstAsync finds one or a search pick replaces it,
    /// and the Dienst button refuses to continue while it is null.
    /// </summary>
    private DienstDto? _aktuellerDienst;
    /// <summary>
    /// Selected Einsatz, set the same way as _aktuellerDienst and guarding the Einsatz button.
    /// </summary>
    private EinsatzDto? _aktuellerEinsatz;

    public View_Atemschutz(MainPage mainPage)
    {
        // Must run before InitAsync starts, because the load methods write into labels defined in
        // the XAML.
        InitializeComponent();
        _mainPage = mainPage;
        // A constructor cannot await, so loading runs in the background; each load method catches
        // its own errors and shows them as an alert.
        _ = InitAsync();
    }

    private async Task InitAsync()
    {
        // The Dienst is loaded first, then the Einsatz; a failure in the first is caught inside
        // it, so the second still runs.
        await LoadAktuellenDienstAsync();
        await LoadAktuellenEinsatzAsync();
    }

    // ============================
    // Mitgliedsrolle prüfen (MUSS UUID sein)
    // ============================
    private static string? TryGetMitgliedUuid()
    {
        // Surrounding whitespace is trimmed, so " abc " yields "abc"; a null, empty or blank
        // session value returns null, which callers treat as no logged-in member.
        if (!string.IsNullOrWhiteSpace(SessionState.UserUuid))
            return SessionState.UserUuid.Trim();

        return null;
    }

    // ============================
    // Popups
    // ============================
    private async void OnOpenEinsatzSucheClicked(object sender, EventArgs e)
    {
        try
        {
            // The list is sorted newest start date first before the popup receives it.
            var items = await _mainPage.Api.GetEinsaetzeAsync();

            var popup = new EinsatzSuchePopup(new System.Collections.ObjectModel.ObservableCollection<EinsatzReadDto>(
                items.OrderByDescending(x => x.einsatzstartdatum)
            ))
            {
                TeilnehmerOnly = false,
                PickOnly = true
            };

            // Only this handler changes _aktuellerEinsatz: it copies four fields of the picked
            // entry into a new EinsatzDto, and the label update is posted to the UI thread
            // wherever the event is raised.
            popup.Picked += (_, picked) =>
            {
                if (picked == null) return;
                // einsatz_id is copied as it is; PostNutzungForEinsatz later converts it with
                // AsGuid.
                _aktuellerEinsatz = new EinsatzDto { einsatz_id = picked.einsatz_id, einsatznummer = picked.einsatznummer, einsatzstartdatum = picked.einsatzstartdatum, einsatzschadenart = picked.einsatzschadenart };

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    AktuellerEinsatzLabel.Text =
                        $"#{picked.einsatznummer}\n{picked.einsatzstartdatum:dd.MM.yyyy} - {picked.einsatzschadenart}";
                });
            };

            // The popup's return value only refreshes the label; it does not touch
            // _aktuellerEinsatz.
            var result = await _mainPage.ShowPopupAsync(popup);

            if (result is EinsatzReadDto selected)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    AktuellerEinsatzLabel.Text =
                        $"#{selected.einsatznummer}\n{selected.einsatzstartdatum:dd.MM.yyyy} - {selected.einsatzschadenart}";
                });
            }
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private async void OnOpenDienstSucheClicked(object sender, EventArgs e)
    {
        try
        {
            var items = await _mainPage.Api.GetDiensteAsync();

            var popup = new DienstSuchePopup(new System.Collections.ObjectModel.ObservableCollection<DienstReadDto>(
                items.OrderByDescending(x => x.dienststartdatum)
            ))
            {
                TeilnehmerOnly = false,
                PickOnly = true
            };

            // As with the Einsatz search, the Picked handler is the only place where the Dienst
            // selection is replaced.
            popup.Picked += (_, picked) =>
            {
                if (picked == null) return;
                // The read DTO's dienststartdatum goes into DienstDto.dienstdatum, the field the
                // Dienst label formats.
                _aktuellerDienst = new DienstDto { dienst_id = picked.dienst_id, dienstnummer = picked.dienstnummer, dienstdatum = picked.dienststartdatum, dienstthema = picked.dienstthema };

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    AktuellerDienstLabel.Text =
                        $"#{picked.dienstnummer}\n{picked.dienststartdatum:dd.MM.yyyy} - {picked.dienstthema}";
                });
            };

            // A returned DienstReadDto only rewrites the label text; the selection field stays as
            // Picked left it.
            var result = await _mainPage.ShowPopupAsync(popup);

            if (result is DienstReadDto selected)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    AktuellerDienstLabel.Text =
                        $"#{selected.dienstnummer}\n{selected.dienststartdatum:dd.MM.yyyy} - {selected.dienstthema}";
                });
            }
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    // ============================
    // aktuelle Listen laden
    // ============================
    private async Task RefreshDienstTeilnahmenAsync()
    {
        try
        {
            // Without a selected Dienst there is no number to query, so no request is made.
            if (_aktuellerDienst == null)
                return;

            // The returned list is discarded; only a failure has a visible effect, through the
            // alert below.
            _ = await _mainPage.Api
                .GetDienstteilnahmenByNummerAsync(_aktuellerDienst.dienstnummer);
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler beim Laden der Teilnahmen", ex.Message, "OK");
        }
    }

    // ============================
    // aktuellen Einsatz vom Server holen
    // ============================
    private async Task LoadAktuellenEinsatzAsync()
    {
        try
        {
            // A null answer means the server has no current Einsatz; the field stays null, so the
            // Einsatz button shows its hint instead of opening the popup.
            _aktuellerEinsatz = await _mainPage.Api.GetAktuellenEinsatzAsync();

            if (_aktuellerEinsatz == null)
            {
                AktuellerEinsatzLabel.Text = "Kein Einsatz vorhanden";
                return;
            }

            AktuellerEinsatzLabel.Text =
                $"#{_aktuellerEinsatz.einsatznummer}\n{_aktuellerEinsatz.einsatzstartdatum:dd.MM.yyyy} - {_aktuellerEinsatz.einsatzschadenart}";
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    // ============================
    // aktuellen Dienst vom Server holen
    // ============================
    private async Task LoadAktuellenDienstAsync()
    {
        try
        {
            // Same rule as for the Einsatz: a null answer leaves the field null and blocks the
            // Dienst button.
            _aktuellerDienst = await _mainPage.Api.GetAktuellenDienstAsync();

            if (_aktuellerDienst == null)
            {
                AktuellerDienstLabel.Text = "Kein Dienst vorhanden";
                return;
            }

            AktuellerDienstLabel.Text =
                $"#{_aktuellerDienst.dienstnummer}\n {_aktuellerDienst.dienstdatum:dd.MM.yyyy} - {_aktuellerDienst.dienstthema}";
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    // ============================
    // gemeinsames Button-Handling: Geräte/Masken Popup
    // ============================
    private async Task<(PAGeraeteReadDto? Gerat, PAMaskenReadDto? Maske)?> OpenPaPopupAsync()
    {
        // The session holds the TaskCompletionSource that the popup's events complete, turning the
        // event-based popup into an awaited result.
        var session = new PaPopupSession();
        List<PAGeraeteReadDto> geraete;
        List<PAMaskenReadDto> masken;
        try
        {
            // Both lists are fetched with the same client, and the relative paths resolve against
            // that client's base address.
            var http = _mainPage.CreateApiClient();

            // A null JSON body becomes an empty list, so the popup always receives non-null lists.
            geraete = await http.GetFromJsonAsync<List<PAGeraeteReadDto>>("pa_geraet?aktiv=true")
                          ?? new List<PAGeraeteReadDto>();

            masken = await http.GetFromJsonAsync<List<PAMaskenReadDto>>("pamaske/?aktiv=true")
                         ?? new List<PAMaskenReadDto>();
        }
        catch (Exception ex)
        {
            // Any load failure is shown and returns null, which both buttons treat like a
            // cancelled popup and post nothing.
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
            return null;
        }

        var popup = new PAGeraetMaskePopup(geraete, masken);

        // Completion is created before the handlers are attached, so an event can never reach a
        // null field.
        session.Completion = new TaskCompletionSource<(PAGeraeteReadDto? Gerat, PAMaskenReadDto? Maske)?>();

        popup.Picked += session.OnPicked;
        popup.Closed += session.OnClosed;

        // The result comes from whichever event fires first; TrySetResult ignores any later call,
        // so a Picked followed by Closed keeps the pick.
        await _mainPage.ShowPopupAsync(popup);

        var result = await session.Completion.Task;

        // optional: Events abmelden
        popup.Picked -= session.OnPicked;

        return result;
    }

    private sealed class PaPopupSession
    {
        public TaskCompletionSource<(PAGeraeteReadDto? Gerat, PAMaskenReadDto? Maske)?> Completion = null!;

        /// <summary>
        /// Completes with both items of the pick; this is the only path that produces a non-null
        /// result.
        /// </summary>
        internal void OnPicked(object? s, Tuple<PAGeraeteReadDto, PAMaskenReadDto> tuple)
        {
            Completion.TrySetResult((tuple.Item1, tuple.Item2));
        }

        internal void OnClosed(object? s, EventArgs e)
        {
            // Closing completes with null, meaning no selection; if a pick has already completed
            // the task, this has no effect.
            Completion.TrySetResult(null);
        }
    }

    // Guid aus dtos (object) robust holen
    private static Guid? AsGuid(object? v)
        => v switch
        {
            Guid g => g,
            string s when Guid.TryParse(s, out var g) => g,
            _ => null
        };

    // ============================
    // POST gemeinsam (bleibt wie gehabt, aber mit übergebener Maske)
    // ============================
    private async Task<bool> PostNutzungAsync_Mixed(
        Guid? einsatzId,
        Guid? dienstId,
        PAGeraeteReadDto geraet,
        PAMaskenReadDto maske)
    {
        // Posting needs a logged-in member UUID; without one the user is alerted and nothing is
        // sent.
        var mitgliedUuid = TryGetMitgliedUuid();
        if (string.IsNullOrWhiteSpace(mitgliedUuid))
        {
            await _mainPage.DisplayAlert("Fehler", "Kein angemeldetes Mitglied gefunden.", "OK");
            return false;
        }

        var pageraetId = geraet.PageraetIdInt;
        var pamaskeId = maske.PaMaskeIdInt;

        // Both IDs must be positive integers; zero or a negative value stops the post before any
        // request.
        if (pageraetId <= 0 || pamaskeId <= 0)
        {
            await _mainPage.DisplayAlert("Fehler", "Geräte- oder Masken-ID ungültig (keine INT-ID).", "OK");
            return false;
        }

        // Each reference is sent either as a Guid or, when that Guid is null, as the selected
        // entry's number string, so the server receives at least one form when a selection exists.
        var payload = new
        {

            einsatz_id = einsatzId,
            einsatzstring = einsatzId == null ? _aktuellerEinsatz?.einsatznummer : null,
            dienst_id = dienstId,
            dienststring = dienstId == null ? _aktuellerDienst?.dienstnummer : null,
            mitgliedUuid = Guid.Parse(mitgliedUuid),
            pageraet_id = pageraetId,
            pamaske_id = pamaskeId
        };

        try
        {
            var http = _mainPage.CreateApiClient();
            var resp = await http.PostAsJsonAsync("nutzung_pa_geraet", payload);
            // A non-success status throws here and lands in the catch, so the user sees the error
            // and the method returns false.
            resp.EnsureSuccessStatusCode();

            await _mainPage.DisplayAlert("Erfasst", "Nutzung gespeichert.", "OK");
            return true;
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler beim Speichern", ex.Message, "OK");
            return false;
        }
    }

    // ============================
    // Button-Event: EINSATZ  -> returns (gerat, maske)
    // ============================
    private async void Btn_PAGzuweisenEinsatz_Clicked(object sender, EventArgs e)
    {
        // The guard checks the field set by LoadAktuellenEinsatzAsync or a search pick.
        if (_aktuellerEinsatz == null)
        {
            await _mainPage.DisplayAlert("Hinweis", "Kein Einsatz ausgewählt.", "OK");
            return;
        }

        // Shares the Geraet and Maske selection with the Dienst button.
        var result = await OpenPaPopupAsync();
        // A null result means the popup closed without a pick or its lists could not be loaded, so
        // nothing is posted.
        if (result == null) return;

        // A non-null result only comes from Picked, which delivers both items together.
        var (geraet, maske) = result.Value;
        await PostNutzungForEinsatz(geraet!, maske!);
    }

    // ============================
    // Button-Event: DIENST  -> returns (gerat, maske)
    // ============================
    private async void Btn_PAzuweisen_Dienst_Clicked(object sender, EventArgs e)
    {
        // The guard checks the field set by LoadAktuellenDienstAsync or a search pick.
        if (_aktuellerDienst == null)
        {
            await _mainPage.DisplayAlert("Hinweis", "Kein Dienst ausgewählt.", "OK");
            return;
        }

        var result = await OpenPaPopupAsync();
        if (result == null) return;

        var (geraet, maske) = result.Value;
        await PostNutzungForDienst(geraet!, maske!);
    }

    // ============================
    // POST: EINSATZ
    // ============================
    private async Task<bool> PostNutzungForEinsatz(PAGeraeteReadDto geraet, PAMaskenReadDto maske)
    {
        // Same member check as the other post methods; a missing UUID ends the post with false.
        var mitgliedUuid = TryGetMitgliedUuid();
        if (string.IsNullOrWhiteSpace(mitgliedUuid))
        {
            await _mainPage.DisplayAlert("Fehler", "Kein angemeldetes Mitglied gefunden.", "OK");
            return false;
        }

        var pageraetId = geraet.PageraetIdInt;
        var pamaskeId = maske.PaMaskeIdInt;

        // IDs of zero or below are rejected before the payload is built.
        if (pageraetId <= 0 || pamaskeId <= 0)
        {
            await _mainPage.DisplayAlert("Fehler", "Geräte- oder Masken-ID ungültig.", "OK");
            return false;
        }

        // einsatz_id may hold a Guid or a string; a parseable string becomes a Guid, and anything
        // else becomes null, in which case the Einsatz number is sent as einsatzstring.
        var einsatzId = AsGuid(_aktuellerEinsatz?.einsatz_id);

        // The Dienst members are cast to typed nulls because an anonymous type cannot infer a type
        // from a bare null literal; they serialize as JSON nulls.
        var payload = new
        {

            einsatz_id = einsatzId,
            einsatzstring = einsatzId == null ? _aktuellerEinsatz?.einsatznummer : null,
            dienst_id = (Guid?)null,
            dienststring = (string?)null,
            mitgliedUuid = Guid.Parse(mitgliedUuid),
            pageraet_id = pageraetId,
            pamaske_id = pamaskeId
        };

        try
        {
            var http = _mainPage.CreateApiClient();
            var resp = await http.PostAsJsonAsync("nutzung_pa_geraet", payload);
            // A non-success status throws into the catch, which reports the error and returns
            // false.
            resp.EnsureSuccessStatusCode();

            await _mainPage.DisplayAlert("Erfasst", "Nutzung gespeichert.", "OK");
            return true;
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler beim Speichern", ex.Message, "OK");
            return false;
        }
    }

    // ============================
    // POST: DIENST
    // ============================
    private async Task<bool> PostNutzungForDienst(PAGeraeteReadDto geraet, PAMaskenReadDto maske)
    {
        // A blank session UUID stops the post with an alert and false.
        var mitgliedUuid = TryGetMitgliedUuid();
        if (string.IsNullOrWhiteSpace(mitgliedUuid))
        {
            await _mainPage.DisplayAlert("Fehler", "Kein angemeldetes Mitglied gefunden.", "OK");
            return false;
        }

        var pageraetId = geraet.PageraetIdInt;
        var pamaskeId = maske.PaMaskeIdInt;

        if (pageraetId <= 0 || pamaskeId <= 0)
        {
            await _mainPage.DisplayAlert("Fehler", "Geräte- oder Masken-ID ungültig.", "OK");
            return false;
        }

        // Same conversion as for the Einsatz: a non-Guid dienst_id makes the payload fall back to
        // the Dienst number in dienststring.
        var dienstId = AsGuid(_aktuellerDienst?.dienst_id);

        // Only the Dienst side is filled; the Einsatz members are typed nulls.
        var payload = new
        {

            einsatz_id = (Guid?)null,
            einsatzstring = (string?)null,
            dienst_id = dienstId,
            dienststring = dienstId == null ? _aktuellerDienst?.dienstnummer : null,
            mitgliedUuid = Guid.Parse(mitgliedUuid),
            pageraet_id = pageraetId,
            pamaske_id = pamaskeId
        };

        try
        {
            var http = _mainPage.CreateApiClient();
            var resp = await http.PostAsJsonAsync("nutzung_pa_geraet", payload);
            // A failed status throws into the catch, so a rejected request is reported to the user
            // rather than counted as saved.
            resp.EnsureSuccessStatusCode();

            await _mainPage.DisplayAlert("Erfasst", "Nutzung gespeichert.", "OK");
            return true;
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler beim Speichern", ex.Message, "OK");
            return false;
        }
    }
}
