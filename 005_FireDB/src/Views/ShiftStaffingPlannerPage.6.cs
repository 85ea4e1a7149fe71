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
    private async void OnDisappearing(object sender, EventArgs e) => await LoadAsync();
    /// <summary>
    /// Yields RequiredCount unfilled slots numbered from 1, e.g. a count of 2 gives slots 1 and 2;
    /// a count of zero yields none.
    /// </summary>
    private IEnumerable<ShiftPositionSlot> FunctionSlots(ShiftProfileRequirement r) => Enumerable.Range(1, r.RequiredCount)
        .Select(n => new ShiftPositionSlot(Guid.Empty, r.PositionId,
            positions.FirstOrDefault(p => p.PositionId == r.PositionId)?.DisplayName ?? r.PositionId.ToString(), n, r.SortOrder,
            false, "unfilled", null, null));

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
