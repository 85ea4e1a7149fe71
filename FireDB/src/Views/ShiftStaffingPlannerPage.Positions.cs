/*
 * Rebuilds the planner's position area from the draft state: general staffing first, then a
 * two-column grid of vehicle cards with one button per slot, then rows for desired assignments
 * whose position is not among the ordinary positions. Each render advances the preview and image
 * generation counters, cancels the pending preview request and clears the label dictionaries, then
 * starts a new qualification preview at the end. The remove and drop handlers change
 * draftVehicles, draftSlots or desired and then call RenderPositions again, so the view is redrawn
 * from those collections instead of being patched.
 */
using FireDB.Shared.ShiftPlanning;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

namespace FireDB.Views;

public sealed partial class ShiftStaffingPlannerPage : ContentPage
{
    private void RenderPositions()
    {
        previewGeneration++; previewRequest?.Cancel();
        imageGeneration++;
        // Stops image loads for cached vehicle ids that no longer have a draft vehicle; ToArray
        // snapshots the keys so the cache is not enumerated while entries are cancelled.
        foreach (var id in imageCache.Keys.Where(id => draftVehicles.All(v => v.Value.VehicleId != id)).ToArray())
            CancelVehicleImage(id);
        VisualElement? focusTarget = null;
        // Old controls and label maps are dropped so the preview started below only fills labels
        // created by this render.
        positionList.Clear();
        qualificationLabels.Clear(); participationLabels.Clear();
        RenderGeneralStaffing();
        Grid? vehicleGrid = null;
        // The grid exists only when there is at least one draft vehicle, which is why the later
        // grid calls are null-guarded.
        if (draftVehicles.Count > 0)
        {
            vehicleGrid = new Grid { ColumnSpacing = 10, RowSpacing = 10 };
            vehicleGrid.ColumnDefinitions.Add(new(GridLength.Star)); vehicleGrid.ColumnDefinitions.Add(new(GridLength.Star));
            positionList.Add(vehicleGrid);
        }
        // Sorting by SortOrder and then VehicleId gives a stable card order, and index places each
        // card in the grid.
        var index = 0; foreach (var draft in draftVehicles.Values.OrderBy(v => v.SortOrder).ThenBy(v => v.VehicleId))
        {
            var vehicleId = draft.VehicleId;
            var vehicle = vehicles.FirstOrDefault(v => v.FahrzeugId == vehicleId.ToString());
            // Falls back from the loaded vehicle's Kennung, to the occurrence's display name, to
            // the raw id.
            var name = vehicle?.Kennung ?? occurrence.Vehicles.FirstOrDefault(v => v.VehicleId == vehicleId)?.VehicleDisplayName ?? vehicleId.ToString();
            var stack = new VerticalStackLayout { Spacing = 6 };
            var image = new Image { Aspect = Aspect.AspectFit, HeightRequest = 110, IsVisible = false, AutomationId = $"Staffing_Image_{vehicleId}" };
            SemanticProperties.SetDescription(image, "Fahrzeugbild " + name);
            var noImage = new Label { Text = "Kein Fahrzeugbild", HorizontalTextAlignment = TextAlignment.Center };
            // The image is loaded without awaiting it, and only for a known vehicle; otherwise the
            // "Kein Fahrzeugbild" label stays in view.
            if (vehicle is not null) _ = LoadVehicleImageAsync(vehicle, image, noImage);
            stack.Add(new Grid { HeightRequest = 110, Children = { noImage, image } });
            stack.Add(new Label { Text = name, FontSize = 17, FontAttributes = FontAttributes.Bold });
            var slots = draftSlots.GetValueOrDefault(vehicleId) ?? [];
            // A slot counts as filled when desired has a key for this vehicle, position and slot
            // number with a null member; for example, 4 slots with 3 matching keys show "3 / 4 … 1
            // offen".
            var assignedSlots = slots.Count(s => desired.ContainsKey(new(vehicleId, s.PositionId, s.SlotNumber, null)));
            stack.Add(new Label { Text = draft.ProfileId is null ? "Kein Besetzungsprofil" : $"{assignedSlots} / {slots.Count} Slots im Entwurf besetzt · {slots.Count - assignedSlots} offen" });
            var selectProfile = SmallButton("Profil wählen", "primary");
            selectProfile.AutomationId = $"Staffing_Profile_{vehicleId}";
            selectProfile.Clicked += async (_, _) => await ChooseProfile(vehicleId);
            var editFunctions = SmallButton(draft.ProfileId is null ? "Funktionen festlegen" : "Funktionen bearbeiten", "primary");
            editFunctions.AutomationId = $"Staffing_EditVehicleFunctions_{vehicleId}";
            editFunctions.Clicked += (_, _) => BeginVehicleFunctionEdit(vehicleId, name);
            var remove = SmallButton("Fahrzeug entfernen", "danger");
            remove.AutomationId = $"Staffing_RemoveVehicle_{vehicleId}";
            remove.Clicked += async (_, _) =>
            {
                if (!await DisplayAlertAsync("Fahrzeug entfernen", "Das nicht gespeicherte Fahrzeug und seine Funktionen entfernen?", "Entfernen", "Abbrechen")) return;
                // Removes the vehicle, its slots, its image load, its editor state and every
                // desired entry for it before the page is redrawn; the key list is copied before
                // removal.
                draftVehicles.Remove(vehicleId); draftSlots.Remove(vehicleId);
                imageGeneration++; CancelVehicleImage(vehicleId);
                if (editingVehicleId == vehicleId) editingVehicleId = null;
                foreach (var key in desired.Keys.Where(k => k.VehicleId == vehicleId).ToArray()) desired.Remove(key);
                RenderPositions();
            };
            stack.Add(new FlexLayout { Wrap = FlexWrap.Wrap, Children = { selectProfile, editFunctions, remove } });
            if (editingVehicleId == vehicleId) stack.Add(BuildVehicleFunctionEditor(vehicleId));
            foreach (var slot in slots)
            {
                // An empty result leaves entryValue null, and the slot is then shown as Offen with
                // the unfilled style.
                var entry = Segments(vehicleId, slot.PositionId, slot.SlotNumber).FirstOrDefault();
                var entryValue = entry.Value;
                var slotButton = SmallButton($"{slot.DisplayName} {slot.SlotNumber} · {(entryValue is null ? "Offen" : MemberName(entryValue.MemberId))}", "secondary");
                StyleSlotButton(slotButton, entryValue is not null);
                slotButton.AutomationId = $"Staffing_Slot_{vehicleId}_{slot.PositionId}_{slot.SlotNumber}";
                // Keeps a reference to the slot button whose id matches restoreFocusId so focus
                // can return to it after the rebuild.
                if (slotButton.AutomationId == restoreFocusId) focusTarget = slotButton;
                SemanticProperties.SetHint(slotButton, "Passende und unbekannte Kandidaten laden oder im Entfernen-Modus leeren");
                slotButton.Clicked += async (_, _) => await ChooseCandidateAsync(vehicleId, slot, RequirementFor(vehicleId, slot));
                stack.Add(slotButton); RenderParticipation(stack, vehicleId, slot.PositionId, slot.SlotNumber);
            }
            // An even index starts a new row. Index 0 goes to column 0, row 0; index 1 to column
            // 1, row 0; index 2 adds row 1 in column 0.
            if (index % 2 == 0 && vehicleGrid is not null) vehicleGrid.RowDefinitions.Add(new(GridLength.Auto));
            vehicleGrid?.Add(SurfaceCard(stack, "#EFF6FF", "#7FB3DE"), index % 2, index / 2); index++;
        }
        // Role assignments with no position id whose key position is not an ordinary position.
        // ToList snapshots them because the handler removes from desired.
        foreach (var entry in desired.Where(pair => pair.Value.PositionId is null && ordinaryPositions.All(position => position.Id != pair.Key.PositionId)).ToList())
        {
            var name = occurrence.Assignments.FirstOrDefault(a => a.AssignmentRoleId == entry.Value.AssignmentRoleId)?.RoleDisplayName ?? "Nicht mehr erforderliche Funktion";
            var drop = SmallButton(name + " · " + MemberName(entry.Value.MemberId) + " · bestehende Zuweisung entfernen", "secondary");
            drop.AutomationId = $"Staffing_Legacy_{entry.Value.MemberId}_{entry.Value.AssignmentRoleId}";
            drop.Clicked += async (_, _) =>
            {
                if (!await DisplayAlertAsync("Zuweisung aufheben", "Die bestehende Zuweisung beim Speichern aufheben?", "Speichern", "Abbrechen")) return;
                // The member and name are captured before the entry is removed, then the page is
                // redrawn and the plan is saved for that member.
                var member = entry.Value.MemberId;
                var memberName = MemberName(member);
                desired.Remove(entry.Key);
                RenderPositions();
                await SavePlanAsync(member, memberName);
            };
            positionList.Add(drop);
            var qualification = new Label { Text = "Bewertung wird geladen …", AutomationId = $"Qualification_Legacy_{entry.Value.MemberId}_{entry.Value.AssignmentRoleId}" };
            // The label is keyed by vehicle, role and member with no slot, so the preview refresh
            // can find and fill it.
            qualificationLabels[new(entry.Value.VehicleId, entry.Value.AssignmentRoleId!.Value, null, entry.Value.MemberId)] = qualification;
            positionList.Add(qualification);
            RenderLegacyParticipation(entry.Key, entry.Value);
        }
        // Entries that keep a position id that is no longer an ordinary position get only a remove
        // button and no qualification label.
        foreach (var entry in desired.Where(pair => pair.Value.PositionId is not null && ordinaryPositions.All(position => position.Id != pair.Key.PositionId)).ToList())
        {
            var drop = SmallButton($"Entwurf prüfen: Slot nicht mehr vorhanden · {MemberName(entry.Value.MemberId)} · Zuweisung entfernen", "secondary");
            drop.AutomationId = $"Staffing_Orphan_{entry.Value.MemberId}_{entry.Value.PositionId}";
            SemanticProperties.SetHint(drop, "Erhaltener Entwurf nach Konflikt; vor dem Speichern korrigieren");
            drop.Clicked += async (_, _) =>
            {
                if (!await DisplayAlertAsync("Zuweisung aufheben", "Die bestehende Zuweisung beim Speichern aufheben?", "Speichern", "Abbrechen")) return;
                var member = entry.Value.MemberId; var memberName = MemberName(member); desired.Remove(entry.Key); RenderPositions(); await SavePlanAsync(member, memberName);
            };
            positionList.Add(drop);
        }
        if (draftVehicles.Count == 0)
        {
            positionList.Add(new Label { Text = "Kein Fahrzeugprofil zugeordnet. Die allgemeine Mindestbesetzung bleibt davon unabhängig." });
        }
        // Focus is dispatched so it runs after the rebuilt controls are in place.
        if (focusTarget is not null) Dispatcher.Dispatch(() => focusTarget.Focus());
        // Started without awaiting; it works on the labels collected during this render.
        _ = RefreshQualificationPreviewAsync();
    }
}
