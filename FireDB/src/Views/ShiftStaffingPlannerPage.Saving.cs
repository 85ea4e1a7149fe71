using Microsoft.Maui.Controls;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using FireDB.Models;
using FireDB.Shared.DTOs.Fahrzeug;
using FireDB.Client.Api;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.ShiftPlanning;

namespace FireDB.Views;

public sealed partial class ShiftStaffingPlannerPage : ContentPage
{
    /// <summary>
    /// Reloads the occurrence, profiles, positions and vehicles after a version conflict; the
    /// unsaved draft is kept and is re-targeted only if the user confirms.
    /// </summary>
    private async Task ReloadQualificationConflictAsync()
    {
        try
        {
            var latest = await api.GetOccurrenceAsync(occurrence.OccurrenceId, false, lifetime.Token);
            var latestProfiles = await api.GetVehicleProfilesAsync(lifetime.Token);
            var latestPositions = await api.GetPositionsAsync(lifetime.Token);
            var latestVehicles = await vehiclesApi.GetFahrzeugeAsync(lifetime.Token);
            // All four loads complete before any field is replaced, so a cancelled or failed load
            // leaves the previous state untouched.
            lifetime.Token.ThrowIfCancellationRequested();
            InvalidateVehicleAssessment(); profiles = latestProfiles; positions = latestPositions;
            // Only vehicles not marked inactive and with a GUID id are kept; a null Aktiv counts
            // as active.
            vehicles = latestVehicles.Where(x => x.Aktiv != false && Guid.TryParse(x.FahrzeugId, out _))
                .OrderBy(x => x.Kennung).ToList();
            occurrence = latest;
            // Candidate state belongs to the old version, so it is cleared and any pending
            // candidate request is cancelled.
            candidateNames.Clear(); candidateSlot = null; memberList.Clear();
            candidateRequest?.Cancel();
            RefreshOccurrenceHeader();
            await RefreshQualificationPreviewAsync();
            if (await DisplayAlert("Schichtstand geändert", $"Aktueller Zeitraum: {Local(latest.StartsAtUtc):dd.MM.yyyy HH:mm}–{Local(latest.EndsAtUtc):dd.MM.yyyy HH:mm}. Der Entwurf bleibt erhalten. Die Bewertung wurde neu angefordert. Den Entwurf ausdrücklich gegen diesen Stand weiter prüfen?", "Entwurf weiter prüfen", "Nur ansehen"))
            {
                lifetime.Token.ThrowIfCancellationRequested();
                // Saving is checked against the new version only after explicit confirmation;
                // choosing "Nur ansehen" keeps the old expected version.
                expectedVersion = latest.Version;
                foreach (var link in draftVehicles.Values.ToList())
                {
                    // Draft links whose profile is no longer active for the same vehicle keep
                    // their old profile version and slots.
                    var catalog = profiles.FirstOrDefault(p => p.ProfileId == link.ProfileId
                        && p.VehicleId == link.VehicleId && p.IsActive);
                    if (catalog is not null)
                    {
                        draftVehicles[link.VehicleId] = link with { ProfileVersion = catalog.Version };
                        // Slots are rebuilt from the profile, so positions already assigned on
                        // that vehicle are discarded.
                        draftSlots[link.VehicleId] = SlotsForProfile(catalog);
                    }
                }
                RenderPositions();
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception)
        {
            if (!lifetime.IsCancellationRequested)
                await DisplayAlert("Schichtstand", "Der aktuelle Stand konnte nicht geladen werden. Entwurf und ursprüngliche Version bleiben erhalten.", "OK");
        }
    }

    private void OnAppearing(object sender, EventArgs e) => ConfigureKeyboard();
    private void OnDisappearing(object sender, EventArgs e) { }
    /// <summary>
    /// Yields RequiredCount unfilled slots numbered from 1, e.g. a count of 2 gives slots 1 and 2;
    /// a count of zero yields none.
    /// </summary>
    private IEnumerable<ShiftPositionSlot> FunctionSlots(ShiftProfileRequirement r) => Enumerable.Range(1, r.RequiredCount)
        .Select(n => new ShiftPositionSlot(Guid.Empty, r.PositionId,
            positions.FirstOrDefault(p => p.PositionId == r.PositionId)?.DisplayName ?? r.PositionId.ToString(), n, r.SortOrder,
            false, "unfilled", null, null));

    /// <summary>
    /// Keys the plan renders in place: the minimum functions, optional members (Guid.Empty) and the
    /// positions of the draft's vehicle slots; other draft entries are listed for removal.
    /// </summary>
    private IEnumerable<(Guid Id, string Name)> ordinaryPositions =>
        occurrence.RequiredRoles.Select(r => (r.AssignmentRoleId, r.DisplayName)).Append((Guid.Empty, ""))
            .Concat(draftSlots.Values.SelectMany(s => s).Select(s => (s.PositionId, s.DisplayName)));

    private ShiftProfileRequirement? RequirementFor(Guid vehicleId, ShiftPositionSlot slot) =>
        profiles.FirstOrDefault(p => p.ProfileId == draftVehicles[vehicleId].ProfileId)?.Requirements.FirstOrDefault(r => r.PositionId == slot.PositionId);

    /// <summary>
    /// In remove mode the slot's entries are cleared; otherwise the slot becomes the target of the
    /// candidate list, starting with its first uncovered participation window.
    /// </summary>
    private async Task ChooseCandidateAsync(Guid vehicleId, ShiftPositionSlot slot, ShiftProfileRequirement? requirement)
    {
        restoreFocusId = $"Staffing_Slot_{vehicleId}_{slot.PositionId}_{slot.SlotNumber}";
        if (removeMode)
        {
            foreach (var key in Segments(vehicleId, slot.PositionId, slot.SlotNumber).Select(x => x.Key).ToList()) desired.Remove(key);
            dirty = true; InvalidateVehicleAssessment(); RenderPositions();
            return;
        }
        generalTarget = null; candidateOffset = 0;
        candidateSlot = (vehicleId, slot.PositionId, slot.SlotNumber);
        SelectParticipationWindow(vehicleId, slot.PositionId, slot.SlotNumber);
        selectedLabel.Text = $"{VehicleName(vehicleId)} · {slot.DisplayName} {slot.SlotNumber}" + (requirement?.VehicleInstructionRequired == true ? " · Fahrzeugeinweisung erforderlich" : "");
        await LoadCandidatesAsync();
    }

    private async Task ShowParticipationWindowCatalog(ShiftTimeSegment current, Func<ShiftTimeSegment, Task> apply, Func<string> currentText, Func<Task> cancel)
    {
        var selected = await ChooseParticipationAsync(current);
        if (selected is null) { await cancel(); return; }
        await apply(selected);
        selectedLabel.Text = "Teilnahme: " + currentText();
    }

    private void ApplyParticipationWindow(ShiftTimeSegment value)
    {
        candidateStart = value.Start; candidateEnd = value.End;
        _ = LoadCandidatesAsync();
    }

    /// <summary>Cancelling keeps the window that was shown when the choice opened.</summary>
    private Task PresentParticipationCancelOptions(ShiftTimeSegment window)
    {
        if (CandidateWindow() != window) ApplyParticipationWindow(window);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Puts the candidate into the slot for the chosen participation window; a window covering the
    /// whole shift is stored as full-shift participation (no times).
    /// </summary>
    private async void PresentCandidatePopup(Guid memberId, string displayName, (Guid vehicle, Guid position, int slot) target)
    {
        var window = CandidateWindow();
        if (saving || lifetime.IsCancellationRequested || !await DisplayAlert("Kandidat zuweisen", $"{displayName} · {TimeText(window)}", "Zuweisen", "Abbrechen")) return;
        if (lifetime.IsCancellationRequested || !SlotExists(target)) return;
        var full = window.Start == occurrence.StartsAtUtc && window.End == occurrence.EndsAtUtc;
        desired[(target.vehicle, target.position, target.slot, memberId)] = new ShiftStaffingSlotWrite(memberId, null, target.vehicle, null, target.position, target.slot, full ? null : window.Start, full ? null : window.End);
        candidateNames[memberId] = displayName;
        dirty = true; InvalidateVehicleAssessment(); RenderPositions();
    }

    private async Task SaveAsync()
    {
        if (await SavePlanAsync(null, null)) await DismissAsync();
    }

    /// <summary>
    /// Writes the whole draft (PUT occurrences/{id}/staffing) against the expected version; open
    /// qualification questions are confirmed first. A version conflict reloads the current state
    /// and keeps the draft.
    /// </summary>
    private async Task<bool> SavePlanAsync(Guid? removedMember, string? removedName)
    {
        if (saving || closing || lifetime.IsCancellationRequested || !ShiftRefreshSession.Writable) return false;
        saving = true; FreshnessChanged();
        try
        {
            var write = new ShiftStaffingWrite(desired.Values.ToList(), expectedVersion, draftVehicles.Values.ToList());
            var preview = await api.PreviewQualificationsAsync(occurrence.OccurrenceId, write, lifetime.Token);
            if (preview.UnknownCount > 0 && !await DisplayAlert("Qualifikation ungeklärt", $"{preview.UnknownCount} Zuweisung(en) ohne positiven Nachweis. Trotzdem speichern?", "Speichern", "Abbrechen")) return false;
            occurrence = await api.ReplaceStaffingAsync(occurrence.OccurrenceId, write with { WarningsConfirmed = preview.UnknownCount > 0, QualificationFingerprint = preview.QualificationFingerprint }, expectedVersion, lifetime.Token);
            expectedVersion = occurrence.Version; dirty = false;
            selectedLabel.Text = removedName is null ? "Besetzung gespeichert." : $"Zuweisung von {removedName} aufgehoben.";
            await saved();
            return true;
        }
        catch (ShiftPlanningApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Conflict) { await ReloadQualificationConflictAsync(); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) { await DisplayAlert("Besetzung", "Speichern fehlgeschlagen: " + ex.Message, "OK"); }
        finally { saving = false; FreshnessChanged(); }
        return false;
    }

#if WINDOWS
    private void OnCloseAcceleratorInvoked(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender,
        Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        CloseAsync();
    }

    private void OnSaveAcceleratorInvoked(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender,
        Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        if (!saving && !closing) SaveAsync();
    }
#endif
}
