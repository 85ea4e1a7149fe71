/*
 * Lets a user set how many seats of each active vehicle function a vehicle's profile provides,
 * then saves that profile through the API. The editor's steppers write counts straight into
 * editingFunctionCounts, and SaveVehicleFunctionsAsync later reads that map together with
 * editingInstructionRequirements to build the request. Saving creates the profile or updates the
 * one linked from the vehicle's draft. It then refreshes the cached profiles, applies the result
 * to the draft and re-renders the page.
 */
#nullable enable

using FireDB.PIM;
using FireDB.Services;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.ShiftPlanning;

namespace FireDB.Views;

public sealed partial class ShiftStaffingPlannerPage : ContentPage
{
    private View BuildVehicleFunctionEditor(Guid vehicleId)
    {
        var content = new VerticalStackLayout { Spacing = 9 };
        content.Add(new Label
        {
            Text = "Funktionen auf diesem Fahrzeug", FontSize = 16, FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#12304A")
        });
        content.Add(new Label
        {
            Text = "Die Anzahl erzeugt direkt besetzbare Fahrzeugplätze. Allgemeine Mindestfunktionen bleiben zusätzlich bestehen und dürfen mit denselben Mitgliedern belegt werden.",
            FontSize = 12, TextColor = Color.FromArgb("#475569")
        });
        // Rows follow SortOrder, then DisplayName, which is the same order the save step uses for
        // its requirements.
        foreach (var position in positions.Where(p => p.IsActive).OrderBy(p => p.SortOrder).ThenBy(p => p.DisplayName))
        {
            var countLabel = new Label
            {
                Text = editingFunctionCounts.GetValueOrDefault(position.PositionId).ToString(), FontAttributes = FontAttributes.Bold,
                VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center, MinimumWidthRequest = 34
            };
            // A position with no entry in editingFunctionCounts starts at 0.
            var stepper = new Stepper
            {
                Minimum = 0, Maximum = 200, Increment = 1,
                Value = editingFunctionCounts.GetValueOrDefault(position.PositionId),
                AutomationId = $"Staffing_VehicleFunctionCount_{vehicleId}_{position.PositionId}"
            };
            // Each change is stored in the shared map at once, so closing the editor without
            // saving still leaves the changed counts in editingFunctionCounts.
            stepper.ValueChanged += (_, e) =>
            {
                int count = (int)e.NewValue;
                editingFunctionCounts[position.PositionId] = count;
                countLabel.Text = count.ToString();
            };
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.Add(new Label { Text = position.DisplayName, VerticalTextAlignment = TextAlignment.Center, TextColor = Color.FromArgb("#172033") }, 0);
            row.Add(countLabel, 1);
            row.Add(stepper, 2);
            content.Add(row);
        }
        // This warning shows only when no active position exists, because then the loop above
        // added no rows.
        if (!positions.Any(p => p.IsActive))
        {
            content.Add(new Label { Text = "Es sind noch keine globalen Fahrzeugfunktionen angelegt.", TextColor = Color.FromArgb("#9A3412") });
        }
        var cancelButton = SmallButton("Editor schließen", "secondary");
        // Clearing editingVehicleId before re-rendering is what removes this editor from the page.
        cancelButton.Clicked += (_, _) => { editingVehicleId = null; RenderPositions(); };
        var saveButton = SmallButton("Funktionen speichern", "success");
        saveButton.AutomationId = $"Staffing_SaveVehicleFunctions_{vehicleId}";
        saveButton.Clicked += async (_, _) => await SaveVehicleFunctionsAsync(vehicleId);
        content.Add(new HorizontalStackLayout { Spacing = 8, Children = { cancelButton, saveButton } });
        return SurfaceCard(content, "#F0F9FF", "#38BDF8");
    }

    private async Task SaveVehicleFunctionsAsync(Guid vehicleId)
    {
        // The flag stops a second save while one is running, and no save starts once the page
        // lifetime is cancelled.
        if (savingVehicleFunctions || lifetime.IsCancellationRequested) return;
        // Only active positions with a count above 0 become requirements, and each one takes its
        // instruction requirement from editingInstructionRequirements.
        var requirements = positions.Where(p => p.IsActive && editingFunctionCounts.GetValueOrDefault(p.PositionId) > 0).OrderBy(p => p.SortOrder).ThenBy(p => p.DisplayName)
            .Select(p => new ShiftProfileRequirement(p.PositionId, editingFunctionCounts.GetValueOrDefault(p.PositionId), p.SortOrder, editingInstructionRequirements.GetValueOrDefault(p.PositionId)))
            .ToList();
        if (requirements.Count == 0)
        {
            await DisplayAlert("Fahrzeugfunktionen", "Mindestens eine Funktion mit einer Anzahl größer als 0 festlegen.", "OK");
            return;
        }
        // Each stepper allows up to 200, but the total is capped as well, so counts of 150 and 60
        // (210) are rejected.
        if (requirements.Sum(r => r.RequiredCount) > 200)
        {
            await DisplayAlert("Fahrzeugfunktionen", "Insgesamt sind höchstens 200 Fahrzeugplätze zulässig.", "OK");
            return;
        }
        // The indexer expects the vehicle to be present in draftVehicles.
        var draft = draftVehicles[vehicleId];
        // With no linked profile, or a linked id missing from profiles, current stays null and the
        // save below creates a new profile.
        ShiftVehicleProfileSummary? current = draft.ProfileId is { } profileId ? profiles.FirstOrDefault(p => p.ProfileId == profileId) : null;
        // Confirmation is asked only when desired holds a key with a non-empty PositionId, and
        // choosing "Abbrechen" ends the save without any changes.
        if (desired.Keys.Any(k => k.PositionId != Guid.Empty) && !await DisplayAlert("Fahrzeugfunktionen ändern", "Nicht mehr vorhandene Fahrzeugplätze werden aus dem lokalen Besetzungsentwurf entfernt.", "Ändern", "Abbrechen")) return;

        savingVehicleFunctions = true;
        // Disabling the page blocks input during the API call, and the finally block turns it back
        // on only if the user has the manage permission.
        IsEnabled = false;
        try
        {
            var request = new ShiftVehicleProfileWrite(vehicleId, editingProfileName, true, requirements);
            // The update sends the version held locally for the current profile.
            var saved = current is null
                ? await api.CreateVehicleProfileAsync(request, lifetime.Token)
                : await api.UpdateVehicleProfileAsync(current.ProfileId, request, current.Version, lifetime.Token);
            // Any old copy with the same id is replaced, and the list is kept sorted by Name.
            profiles = profiles.Where(p => p.ProfileId != saved.ProfileId).Append(saved).OrderBy(p => p.Name).ToList();
            editingVehicleId = null;
            ApplyProfile(vehicleId, saved);
            RenderPositions();
            selectedLabel.Text = $"Fahrzeugfunktionen „{saved.Name}“ gespeichert. Die Plätze können direkt besetzt werden.";
        }
        catch (ShiftPlanningApiException ex)
        {
            // API errors show their reason code. Other exceptions show their message, and a
            // cancellation is ignored only when it comes from the page lifetime.
            await DisplayAlert("Fahrzeugfunktionen", $"Speichern fehlgeschlagen: {ex.ReasonCode}", "OK");
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex)
        {
            await DisplayAlert("Fahrzeugfunktionen", $"Speichern fehlgeschlagen: {ex.Message}", "OK");
        }
        finally
        {
            savingVehicleFunctions = false;
            IsEnabled = access.CanAccess("firedb.shiftplanning.manage");
        }
    }
}
