/*
 * Provides the shift-planning view's handlers for staffing a shift occurrence, cancelling it,
 * formatting its staffing summary, and a management menu for calendars, shift types and assignment
 * roles. Each handler walks the user through a chain of dialogs (ActionSheet, Prompt, Confirm) and
 * returns early when one is cancelled or left blank. Only then does it call the api and reload the
 * shown state through ShowDetailAsync, LoadAsync or InitializeAsync. Update calls pass the Version
 * held by the cached summary, and HTTP 409 Conflict responses are answered by setting a "Conflict"
 * state and reloading. Requests use the shared cts token when one exists.
 */
using System.Net.Http.Json;
using FireDB.Client.Api;
using FireDB.Models;
using FireDB.Services;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.ShiftPlanning;
using Microsoft.Maui.Controls;
using System.Net;

namespace FireDB.Views;

public sealed partial class View_ShiftPlanning : ContentView, IDisposable
{
    private async Task AddAssignmentAsync(ShiftOccurrenceDetail item)
    {
        try
        {
            // Roles already attached to the occurrence are used first; only when there are none
            // (null or empty) are they fetched from the server for the occurrence's calendar.
            var availableRoles = item.AssignmentRoles ?? [];
            if (availableRoles.Count == 0)
                availableRoles = await api.GetAssignmentRolesAsync(item.CalendarId, cts?.Token ?? CancellationToken.None);
            // With still no role to choose from, only users holding the manage permission may
            // create the first one inline; everyone else leaves silently.
            if (availableRoles.Count == 0)
            {
                if (!access.CanAccess("firedb.shiftplanning.manage") || !await Confirm("Besetzungsrolle fehlt", "Es ist noch keine Besetzungsrolle vorhanden. Jetzt die erste Rolle anlegen?")) return;
                var name = await Prompt("Besetzungsrolle anlegen", "Bezeichnung, z. B. Schichtleiter oder Mannschaft", "");
                if (string.IsNullOrWhiteSpace(name)) return;
                // The role code is derived from the name by lowercasing and replacing spaces only,
                // e.g. "Schicht Leiter" becomes "schicht-leiter". The arguments are code, display
                // name, null description and sort order 0.
                var createdRole = await api.CreateRoleAsync(item.CalendarId, new(name.Trim().ToLowerInvariant().Replace(' ', '-'), name.Trim(), null, 0), cts?.Token ?? CancellationToken.None);
                availableRoles = [createdRole];
            }
            item = item with { AssignmentRoles = availableRoles };
            var selected = await SelectMemberAsync();
            // Cancelling the member picker, or a member id that does not parse as a Guid, ends the
            // flow without a message.
            if (selected is null || !Guid.TryParse(selected.MitgliedId, out var memberId)) return;
            var roleName = await ActionSheet("Rolle", "Abbrechen", [.. availableRoles.Select(x => x.DisplayName)]);
            if (roleName is null) return;
            // Roles are matched back by display name, so if two roles share a name, the first one
            // is taken.
            var role = availableRoles.First(x => x.DisplayName == roleName);
            var vehicle = await SelectVehicleAsync(true);
            // Item1 signals that vehicle selection was aborted; Item2 is the chosen vehicle id,
            // which may be null.
            if (vehicle.Item1) return;
            Guid? vehicleId = vehicle.Item2;
            // New assignments always start with status "assigned" and no note.
            await api.CreateAssignmentAsync(item.OccurrenceId, new(memberId, role.AssignmentRoleId, vehicleId, "assigned", null), cts?.Token ?? CancellationToken.None);
            await ShowDetailAsync(item.OccurrenceId);
        }
        catch (OperationCanceledException) { }
        catch (ShiftPlanningApiException ex) { ShowError(ex); }
        catch (HttpRequestException)
        {
            await Alert("Besetzung", "Die Besetzung konnte wegen eines Netzwerkfehlers nicht bearbeitet werden.");
        }
        catch (Exception ex)
        {
            // The exception is discarded; the user only sees the generic message.
            _ = ex;
            await Alert("Besetzung", "Die Besetzung konnte nicht bearbeitet werden.");
        }
    }

    private async Task EditAssignmentAsync(ShiftOccurrenceDetail occurrence, ShiftAssignmentSummary assignment)
    {
        // Assignments bound to a position, or any occurrence whose vehicles define slots, are
        // edited in the staffing planner instead of this simple menu.
        if (assignment.PositionId is not null || occurrence.Vehicles.Any(static x => x.Slots?.Count > 0))
        {
            await OpenStaffingPlannerAsync(occurrence);
            return;
        }
        // A cancelled sheet yields neither option and falls through to the final else, which
        // returns without reloading.
        var choice = await ActionSheet("Besetzung", "Abbrechen", ["Bearbeiten", "Fachlich entfernen"]);
        try
        {
            if (choice == "Fachlich entfernen")
            {
                if (!await Confirm("Besetzung entfernen", "Assignment fachlich entfernen?")) return;
                // The assignment's Version goes with the request, so a stale copy ends in the
                // Conflict handler below.
                await api.RemoveAssignmentAsync(assignment.AssignmentId, assignment.Version, cts?.Token ?? CancellationToken.None);
            }
            else if (choice == "Bearbeiten")
            {
                var roleName = await ActionSheet("Rolle", "Abbrechen", [.. occurrence.AssignmentRoles.Select(x => x.DisplayName)]);
                if (roleName is null) return;
                var role = occurrence.AssignmentRoles.First(x => x.DisplayName == roleName);
                var vehicle = await SelectVehicleAsync(true, assignment.VehicleId);
                if (vehicle.Item1) return;
                // Member and note are kept from the existing assignment, while the status is set
                // back to "assigned".
                await api.UpdateAssignmentAsync(assignment.AssignmentId, new(assignment.MemberId, role.AssignmentRoleId, vehicle.Item2, "assigned", assignment.Note), assignment.Version, cts?.Token ?? CancellationToken.None);
            }
            else return;
            await ShowDetailAsync(occurrence.OccurrenceId);
        }
        catch (ShiftPlanningApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            // After a conflict the detail is reloaded, so the user sees the server's current
            // assignment rather than the stale one.
            SetState("Conflict", "Besetzung wurde zwischenzeitlich geändert. Serverstand wird neu geladen.");
            await ShowDetailAsync(occurrence.OccurrenceId);
        }
        catch (ShiftPlanningApiException ex) { ShowError(ex); }
    }

    private async Task CancelOccurrenceAsync(ShiftOccurrenceDetail item)
    {
        if (!await Confirm("Schicht stornieren", item.Title + " wirklich stornieren?")) return;
        // The whole list is reloaded, not just the detail, because the cancelled occurrence
        // changes what the overview shows. Only API errors are caught here.
        try { await api.CancelOccurrenceAsync(item.OccurrenceId, item.Version, cts?.Token ?? CancellationToken.None); await LoadAsync(); }
        catch (ShiftPlanningApiException ex) { ShowError(ex); }
    }

    private static string StaffingText(ShiftOccurrenceSummary item)
    {
        // Any state outside the five known values, including null, is shown as "Nicht bewertet".
        var label = item.StaffingState switch
        {
            "unconfigured" => "Profil fehlt",
            "unfilled" => "Unbesetzt",
            "partial" => "Teilweise besetzt",
            "complete" => "Vollständig besetzt",
            "overstaffed" => "Zusätzliche Zuweisungen",
            _ => "Nicht bewertet"
        };
        // Example: 2 evidences, 3 of 5 slots filled, 2 open, state "partial" gives "2
        // Dienstzeitnachweise · Besetzung: 3/5 Slots · 2 offen · Teilweise besetzt". The conflict
        // suffix is appended only when replacements are needed.
        var evidence = item.TimeEvidenceCount > 0 ? $"{item.TimeEvidenceCount} Dienstzeitnachweise · " : "";
        return $"{evidence}Besetzung: {item.FilledSlots}/{item.RequiredSlots} Slots · {item.OpenSlots} offen · {label}" +
               (item.ReplacementNeededCount > 0 ? $" · Abwesenheitskonflikte: {item.ReplacementNeededCount}" : "");
    }

    private async Task OpenStaffingCatalogAsync()
    {
        // Does nothing when the view is not attached to a page or the user lacks the manage
        // permission.
        if (Page is null || !access.CanAccess("firedb.shiftplanning.manage")) return;
        await Page.Navigation.PushModalAsync(new ShiftStaffingCatalogPage(api, access, vehicleApi));
    }

    private async Task OpenShiftTypesAsync()
    {
        if (Page is null || !access.CanAccess("firedb.shiftplanning.manage")) return;
        await Page.Navigation.PushModalAsync(new ShiftTypeCatalogPage(api, access, vehicleApi));
    }

    private async Task ManageAsync()
    {
        var selected = calendars.SelectedItem as ShiftCalendarSummary;
        // Without a selected calendar, only the options that need no calendar are offered.
        string[] options = selected is null
            ? ["Kalender anlegen", "Positionen und Fahrzeugprofile"]
            : ["Kalender anlegen", "Kalender bearbeiten", "Kalender deaktivieren", "Schichttyp anlegen", "Schichttyp bearbeiten", "Assignment-Rolle anlegen", "Assignment-Rolle bearbeiten", "Positionen und Fahrzeugprofile"];
        var choice = await ActionSheet("Verwalten", "Abbrechen", options);
        try
        {
            if (choice == "Kalender anlegen")
            {
                if (!await CreateCalendarAsync()) return;
            }
            else if (choice == "Positionen und Fahrzeugprofile")
            {
                if (Page is not null) await Page.Navigation.PushModalAsync(new ShiftStaffingCatalogPage(api, access, vehicleApi));
                return;
            }
            else
            {
                // This guards the calendar-specific options, which need the selected calendar's id
                // and version.
                if (selected is null) return;
                if (choice == "Kalender bearbeiten")
                {
                    var v = await Prompt("Kalender", "Name", selected.Name);
                    // Only the name changes; the other calendar fields are sent back unchanged
                    // together with the current Version.
                    if (!string.IsNullOrWhiteSpace(v)) await api.UpdateCalendarAsync(selected.CalendarId, new(selected.OrtswehrId, v.Trim(), selected.Description, selected.TimeZone, selected.Color), selected.Version, cts?.Token ?? CancellationToken.None);
                }
                else if (choice == "Kalender deaktivieren")
                {
                    if (!await Confirm("Kalender deaktivieren", selected.Name + " wirklich deaktivieren?")) return;
                    await api.DeactivateCalendarAsync(selected.CalendarId, selected.Version, cts?.Token ?? CancellationToken.None);
                }
                else if (choice == "Schichttyp anlegen")
                {
                    if (!await CreateTypeAsync()) return;
                }
                else if (choice == "Schichttyp bearbeiten")
                {
                    // Cancelling leaves typeName null, so FirstOrDefault finds nothing and the
                    // branch returns.
                    var typeName = await ActionSheet("Schichttyp", "Abbrechen", [.. types.Select(x => x.Name)]);
                    var current = types.FirstOrDefault(x => x.Name == typeName);
                    if (current is null || !await EditTypeAsync(current)) return;
                }
                else if (choice == "Assignment-Rolle anlegen")
                {
                    var v = await Prompt("Assignment-Rolle", "Name", "");
                    // The code is derived the same way as in AddAssignmentAsync: lowercased,
                    // spaces replaced by hyphens.
                    if (!string.IsNullOrWhiteSpace(v)) await api.CreateRoleAsync(selected.CalendarId, new(v.Trim().ToLowerInvariant().Replace(' ', '-'), v.Trim(), null, 0), cts?.Token ?? CancellationToken.None);
                }
                else if (choice == "Assignment-Rolle bearbeiten")
                {
                    var roles = await api.GetAssignmentRolesAsync(selected.CalendarId, cts?.Token ?? CancellationToken.None);
                    var roleName = await ActionSheet("Assignment-Rolle", "Abbrechen", [.. roles.Select(x => x.DisplayName)]);
                    var current = roles.FirstOrDefault(x => x.DisplayName == roleName);
                    if (current is null) return;
                    var v = await Prompt("Assignment-Rolle", "Name", current.DisplayName);
                    if (!string.IsNullOrWhiteSpace(v)) await api.UpdateRoleAsync(selected.CalendarId, current.AssignmentRoleId, new(current.Code, v.Trim(), current.Description, current.SortOrder), current.Version, cts?.Token ?? CancellationToken.None);
                }
                else return;
            }
            // Reached only after a successful change; every early return skips the reload.
            await InitializeAsync();
        }
        catch (ShiftPlanningApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            SetState("Conflict", "Änderungskonflikt. Aktueller Serverstand wurde geladen.");
            await InitializeAsync();
        }
        catch (ShiftPlanningApiException ex) { ShowError(ex); }
    }

    /// <summary>
    /// Creating is editing with no current type, so both share one dialog chain and payload.
    /// </summary>
    private Task<bool> CreateTypeAsync() => EditTypeAsync(null);

    private async Task<bool> EditTypeAsync(ShiftTypeSummary? current)
    {
        // Shift types belong to a calendar, so one must be selected first.
        if (calendars.SelectedItem is not ShiftCalendarSummary calendar)
        {
            await Alert("Schichttyp", "Zuerst einen Kalender auswählen.");
            return false;
        }
        var heading = current is null ? "Schichttyp anlegen" : "Schichttyp bearbeiten";
        var name = await Prompt(heading, "Name, zum Beispiel Tagdienst", current?.Name);
        if (string.IsNullOrWhiteSpace(name)) return false;
        // The suggested code maps every non-letter/digit to a hyphen and trims outer hyphens, e.g.
        // "Nacht/Dienst!" becomes "nacht-dienst-" and then "nacht-dienst".
        var code = await Prompt(heading, "Eindeutiger Code", current?.Code ??
            new string(name.Trim().ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-'));
        if (string.IsNullOrWhiteSpace(code)) return false;
        // A blank short name is later sent as null.
        var shortName = await Prompt(heading, "Kurzbezeichnung (optional)", current?.ShortName ?? name.Trim());
        // Defaults to 480 minutes; non-numeric input or a value outside 1..10080 (seven days)
        // aborts with a message.
        if (!int.TryParse(await Prompt(heading, "Standarddauer in Minuten", (current?.DefaultDurationMinutes ?? 480).ToString()), out var duration) || duration is < 1 or > 10080)
        {
            await Alert("Schichttyp", "Die Standarddauer muss zwischen 1 und 10080 Minuten liegen."); return false;
        }
        var colorChoice = await ActionSheet("Farbe", "Abbrechen", ["Grün", "Blau", "Gelb", "Rot", "Violett", "Neutral"]);
        if (colorChoice is null or "Abbrechen") return false;
        // Any choice other than the five named colours maps to the neutral value.
        var color = colorChoice switch { "Grün" => "#DCFCE7", "Blau" => "#DBEAFE", "Gelb" => "#FEF3C7", "Rot" => "#FFE4E6", "Violett" => "#F3E8FF", _ => "#F1F5F9" };
        // A null result means the requirement dialog was cancelled or over the limit, so nothing
        // is saved.
        var requirements = await SelectMinimumFunctionsAsync(calendar, current?.Requirements ?? []);
        if (requirements is null) return false;
        var payload = new ShiftTypeWrite(code.Trim(), name.Trim(), string.IsNullOrWhiteSpace(shortName) ? null : shortName.Trim(), null,
            color, duration, null, requirements);
        // Updates pass the type's Version; exceptions here propagate to the caller's Conflict and
        // error handlers.
        if (current is null) await api.CreateTypeAsync(calendar.CalendarId, payload, cts?.Token ?? CancellationToken.None);
        else await api.UpdateTypeAsync(calendar.CalendarId, current.ShiftTypeId, payload, current.Version, cts?.Token ?? CancellationToken.None);
        return true;
    }

    private async Task<IReadOnlyList<ShiftTypeRequirementWrite>?> SelectMinimumFunctionsAsync(ShiftCalendarSummary calendar, IReadOnlyList<ShiftTypeRoleRequirement> existing)
    {
        // Roles are loaded fresh, so requirement choices reflect the server's current role list.
        var loadedRoles = await api.GetAssignmentRolesAsync(calendar.CalendarId, cts?.Token ?? CancellationToken.None);
        // Only active roles are offered, ordered by SortOrder then name; this order must match
        // labels so an index maps to a role.
        var roles = loadedRoles.Where(x => x.IsActive).OrderBy(x => x.SortOrder).ThenBy(x => x.DisplayName).ToList();
        // Existing counts seed the editor; requirements for roles that are no longer active stay
        // in the dictionary but are dropped from the result.
        var counts = existing.ToDictionary(x => x.AssignmentRoleId, x => x.RequiredCount);
        while (true)
        {
            // Labels are rebuilt on each pass so they show current counts; "Fertig" comes last, at
            // index roles.Count.
            var labels = roles.Select(x => $"{x.DisplayName} · {counts.GetValueOrDefault(x.AssignmentRoleId)} erforderlich").Append("Fertig").ToArray();
            var choice = await ActionSheet("Mindestfunktionen", "Abbrechen", labels);
            if (choice is null or "Abbrechen") return null;
            if (choice == "Fertig") break;
            // The choice is mapped back by position; with two identical labels, IndexOf returns
            // the first.
            var index = Array.IndexOf(labels, choice);
            // Anything that is not a role entry simply shows the menu again.
            if (index < 0 || index >= roles.Count) continue;
            var role = roles[index];
            // Invalid input shows an alert and keeps the previous count.
            if (!int.TryParse(await Prompt("Mindestfunktion", $"{role.DisplayName} – benötigte Anzahl (0 = entfernen)", counts.GetValueOrDefault(role.AssignmentRoleId).ToString()), out var count) || count is < 0 or > 200)
            {
                await Alert("Mindestfunktion", "Anzahl zwischen 0 und 200 angeben.");
                continue;
            }
            // A count of 0 removes the requirement entirely rather than storing zero.
            if (count == 0) counts.Remove(role.AssignmentRoleId);
            else counts[role.AssignmentRoleId] = count;
        }
        // The sum over all roles is capped, e.g. 150 + 60 = 210 rejects the whole selection and
        // returns null.
        if (counts.Values.Sum() > 200)
        {
            await Alert("Mindestfunktionen", "Insgesamt sind höchstens 200 Pflichtplätze zulässig.");
            return null;
        }
        // Output follows the role order and keeps each role's SortOrder; only active roles with a
        // nonzero count are included.
        return [.. roles.Where(x => counts.ContainsKey(x.AssignmentRoleId)).Select(x => new ShiftTypeRequirementWrite(x.AssignmentRoleId, counts[x.AssignmentRoleId], x.SortOrder))];
    }
}
