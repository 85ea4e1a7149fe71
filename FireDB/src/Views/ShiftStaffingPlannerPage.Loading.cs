/*
 * Builds the shift staffing planner's local draft and provides the editing actions that change it.
 * LoadAsync first loads the vehicle list. Only for users with manage access does it then reload
 * the occurrence, profiles and positions and rebuild draftVehicles, draftSlots and desired from
 * the occurrence. Adding a vehicle or choosing a profile goes through ApplyProfile, which rebuilds
 * the vehicle's slots with SlotsForProfile and prunes assignments that no longer fit. Every draft
 * change sets dirty and is followed by RenderPositions.
 */
using FireDB.Client;
using FireDB.Client.Api;
using FireDB.Client.Services;
using FireDB.KIAvatar;
using FireDB.Services;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.DTOs.Fahrzeug;
using FireDB.Shared.ShiftPlanning;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public sealed partial class ShiftStaffingPlannerPage : ContentPage
{
    private async Task LoadAsync()
    {
        // The page stays disabled while loading; the finally block re-enables it only for users
        // with manage access.
        IsEnabled = false;
        try
        {
            lifetime.Token.ThrowIfCancellationRequested();
            var loadedVehicles = await vehiclesApi.GetFahrzeugeAsync(lifetime.Token);
            // A null Aktiv counts as active, and only ids that parse as Guids are kept, so the
            // Guid.Parse call in AddVehicleButton cannot fail on this list.
            vehicles = loadedVehicles
                .Where(x => x.Aktiv != false && Guid.TryParse(x.FahrzeugId, out _))
                .OrderBy(x => x.Kennung)
                .ToList();

            lifetime.Token.ThrowIfCancellationRequested();
            if (!access.CanAccess("firedb.shiftplanning.manage"))
            {
                // Read-only users stop after the vehicle list, and the page stays disabled.
                return;
            }

            occurrence = await api.GetOccurrenceAsync(occurrence.OccurrenceId, false, lifetime.Token);
            expectedVersion = occurrence.Version;
            RefreshOccurrenceHeader();
            profiles = await api.GetVehicleProfilesAsync(lifetime.Token);
            positions = await api.GetPositionsAsync(lifetime.Token);
            // Clearing all three collections makes a reload replace the draft instead of merging
            // into it.
            draftVehicles.Clear();
            draftSlots.Clear();
            desired.Clear();

            foreach (var vehicle in occurrence.Vehicles)
            {
                draftVehicles[vehicle.VehicleId] = new ShiftStaffingVehicleWrite(vehicle.VehicleId, vehicle.ProfileId, vehicle.ProfileVersion, vehicle.SortOrder);
                draftSlots[vehicle.VehicleId] = vehicle.Slots?.ToList() ?? [];
            }
            foreach (var slot in occurrence.Assignments.Where(x => x.Status == "assigned"))
            {
                // The role part of the key falls back from PositionId to AssignmentRoleId to
                // Guid.Empty.
                var roleId = slot.PositionId ?? slot.AssignmentRoleId ?? Guid.Empty;
                // Assignments without a role are keyed by AssignmentId, others by MemberId.
                // Full-shift participation stores null start and end times.
                desired[(slot.VehicleId, roleId, slot.SlotNumber, slot.AssignmentRoleId is null ? slot.AssignmentId : slot.MemberId)] = new ShiftStaffingSlotWrite(slot.MemberId, slot.AssignmentRoleId, slot.VehicleId, slot.Note, slot.PositionId, slot.SlotNumber, slot.ParticipationFullShift ? null : slot.ParticipationStartUtc, slot.ParticipationFullShift ? null : slot.ParticipationEndUtc);
            }

            loaded = true;
            // A null query resets the candidate search to an empty query at offset 0.
            RenderMembers(null);
            RenderPositions();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            await DisplayAlert("Besetzung", "Stammdaten konnten nicht geladen werden: " + exception.Message, "OK");
        }
        finally
        {
            IsEnabled = access.CanAccess("firedb.shiftplanning.manage");
        }
    }

    private void RenderMembers(string query)
    {
        candidateQuery = query?.Trim() ?? "";
        candidateOffset = 0;
        // The load is not awaited, so this method returns before the candidates arrive.
        _ = LoadCandidatesAsync();
    }

    private Microsoft.Maui.Controls.Button AddOptionalMemberButton()
    {
        var b = SmallButton("Optionales Mitglied hinzufügen", "primary");
        b.AutomationId = "Staffing_AddOptionalMember";
        SemanticProperties.SetHint(b, "Zusätzliche Besetzung ohne Funktion");
        // A (null, null) target selects an optional member with no function or vehicle, and it
        // leaves remove mode.
        b.Clicked += async (_, _) => { removeMode = false; generalTarget = (null, null); selectedLabel.Text = "Optionales Mitglied ohne Funktion auswählen"; await LoadCandidatesAsync(); };
        return b;
    }

    private Microsoft.Maui.Controls.Button AddVehicleButton()
    {
        var b = SmallButton("Fahrzeug hinzufügen", "primary");
        b.Clicked += async (_, _) =>
        {
            // Only vehicles that are not yet in the draft are offered.
            var choices = vehicles.Where(v => Guid.TryParse(v.FahrzeugId, out var parsedId) && !draftVehicles.ContainsKey(parsedId)).ToList();
            var labels = choices.Select(v => $"{v.Kennung} ({v.FahrzeugId})").ToArray();
            var selected = await DisplayActionSheet("Fahrzeug hinzufügen", "Abbrechen", null, labels);
            // Labels contain the vehicle id, so they are unique. Cancelling or dismissing the
            // sheet gives -1.
            var index = Array.IndexOf(labels, selected);
            if (index < 0 || lifetime.IsCancellationRequested)
            {
                return;
            }
            var id = Guid.Parse(choices[index].FahrzeugId);
            InvalidateVehicleAssessment();
            // The sort order is the count before insertion, so with two draft vehicles the new one
            // gets 2 and is appended last.
            draftVehicles[id] = new(id, null, null, draftVehicles.Count);
            draftSlots[id] = [];
            dirty = true;
            var vehicleProfiles = profiles.Where(p => p.IsActive && p.VehicleId == id).ToList();
            // A profile is applied automatically only when exactly one active profile exists for
            // the vehicle.
            if (vehicleProfiles.Count == 1)
            {
                ApplyProfile(id, vehicleProfiles[0]);
            }
            RenderPositions();
        };
        return b;
    }

    /// <summary>
    /// The name falls back from loaded candidates to the occurrence's assignments, and finally to
    /// the Guid text.
    /// </summary>
    private string MemberName(Guid id) => candidateNames.GetValueOrDefault(id) ?? occurrence.Assignments.FirstOrDefault(a => a.MemberId == id)?.MemberDisplayName ?? id.ToString();

    private string VehicleName(Guid id) => vehicles.FirstOrDefault(v => v.FahrzeugId == id.ToString())?.Kennung ?? occurrence.Vehicles.FirstOrDefault(v => v.VehicleId == id)?.VehicleDisplayName ?? id.ToString();

    private void ApplyProfile(Guid vehicleId, ShiftVehicleProfileSummary profile)
    {
        InvalidateVehicleAssessment();
        // A null profile clears both ProfileId and ProfileVersion.
        draftVehicles[vehicleId] = draftVehicles[vehicleId] with { ProfileId = profile?.ProfileId, ProfileVersion = profile?.Version };
        draftSlots[vehicleId] = SlotsForProfile(profile);
        var valid = draftSlots[vehicleId].Select(x => (x.PositionId, (int?)x.SlotNumber)).ToHashSet();
        // Only slot-bound entries are pruned, those whose (role id, slot number) pair is missing
        // from the new slots; entries with a null SlotNumber stay. ToList takes a snapshot so
        // entries can be removed during the loop.
        foreach (var key in desired.Keys.Where(k => k.VehicleId == vehicleId && k.SlotNumber is not null && !valid.Contains((k.Item2, k.SlotNumber))).ToList())
        {
            desired.Remove(key);
        }
        dirty = true;
    }

    /// <summary>
    /// Each requirement expands into RequiredCount numbered, unfilled slots with an empty Guid id.
    /// For example, RequiredCount 2 gives slots 1 and 2, and 0 gives none. A null profile yields an
    /// empty list.
    /// </summary>
    private List<ShiftPositionSlot> SlotsForProfile(ShiftVehicleProfileSummary profile) =>
        profile?.Requirements.OrderBy(r => r.SortOrder).ThenBy(r => r.PositionId).SelectMany(r => Enumerable.Range(1, r.RequiredCount).Select(n => new ShiftPositionSlot(Guid.Empty, r.PositionId, positions.FirstOrDefault(p => p.PositionId == r.PositionId)?.DisplayName ?? r.PositionId.ToString(), n, r.SortOrder, false, "unfilled", null, null)))?.ToList() ?? [];

    private async Task ChooseProfile(Guid vehicleId)
    {
        var choices = profiles.Where(profile => profile.IsActive && profile.VehicleId == vehicleId).ToList();
        // Index 0 means no profile, so profile choices are offset by one.
        var labels = new[] { "Ohne Profil" }.Concat(choices.Select(p => p.Name)).ToArray();
        var selected = await DisplayActionSheet("Besetzungsprofil", "Abbrechen", null, labels);
        var index = Array.IndexOf(labels, selected);
        if (index < 0 || lifetime.IsCancellationRequested)
        {
            return;
        }
        // Confirmation is asked only when the vehicle has slot-bound assignments that a switch
        // could remove.
        var destructive = desired.Keys.Any(k => k.VehicleId == vehicleId && k.SlotNumber is not null);
        if (destructive && !await DisplayAlert("Profil wechseln", "Nicht mehr enthaltene Slotzuweisungen werden im lokalen Entwurf entfernt.", "Wechseln", "Abbrechen"))
        {
            return;
        }
        // Cancellation is checked again because the confirmation dialog awaited.
        if (lifetime.IsCancellationRequested)
        {
            return;
        }
        ApplyProfile(vehicleId, index == 0 ? null : choices[index - 1]);
        RenderPositions();
    }

    private void BeginVehicleFunctionEdit(Guid vehicleId, string vehicleName)
    {
        // The indexer throws KeyNotFoundException if the vehicle is not in the draft.
        var profileId = draftVehicles[vehicleId].ProfileId;
        var profile = profileId is null ? null : profiles.FirstOrDefault(p => p.ProfileId == profileId);
        editingVehicleId = vehicleId;
        editingProfileName = profile?.Name ?? $"{vehicleName} – Standardbesetzung";
        editingFunctionCounts.Clear();
        editingInstructionRequirements.Clear();
        // Only active positions get counts, taken from the profile's requirement or 0 when there
        // is none.
        foreach (var position in positions.Where(p => p.IsActive))
        {
            var requirement = profile?.Requirements.FirstOrDefault(r => r.PositionId == position.PositionId);
            editingFunctionCounts[position.PositionId] = requirement?.RequiredCount ?? 0;
            editingInstructionRequirements[position.PositionId] = requirement?.VehicleInstructionRequired ?? false;
        }
        RenderPositions();
    }
}
