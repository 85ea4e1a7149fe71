/*
 * Turns a change notification into the matching detail screen, and opens the staffing planner for
 * a shift occurrence. RefreshChangeHintAsync loads the notification's target and branches on its
 * aggregate type: time entry, exchange or availability each get their record requested through the
 * api, then open as a modal page. Any other hint with an occurrence id falls back to the
 * occurrence detail. OpenStaffingPlannerAsync shares the staffingOpen flag with the planner's
 * Closed handler and its own catch blocks, so only one planner is open at a time.
 */
using System.Net.Http;
using FireDB.Services;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.ShiftPlanning;
using Microsoft.Maui.Controls.Shapes;

namespace FireDB.Views;

public sealed partial class View_ShiftPlanning : ContentView, IDisposable
{
    private async Task RefreshChangeHintAsync(Guid notificationId, CancellationToken ct)
    {
        var hint = await api.GetNotificationTargetAsync(notificationId, ct);
        ct.ThrowIfCancellationRequested();
        // The check comes before every branch, so a hint with an occurrence id but no aggregate id
        // opens nothing at all.
        if (disposed || hint.AggregateId is null)
        {
            return;
        }

        if (hint.AggregateType == "shift_time_entry")
        {
            // True when the user lacks the read permission; the same value goes to the fetch and
            // to the page, so both use the restricted mode.
            var limitedAccess = !access.CanAccess("firedb.shiftplanning.time.read");
            await api.GetTimeEntryAsync(limitedAccess, hint.AggregateId.Value, ct);
            ct.ThrowIfCancellationRequested();

            // Falls back to the fixed zone when no calendar is selected or the selection is not a
            // ShiftCalendarSummary.
            var timeZoneId = (calendars.SelectedItem as ShiftCalendarSummary)?.TimeZone ?? "Europe/Berlin";
            var page = new ShiftTimeEvidencePage(
                api,
                access,
                limitedAccess,
                timeZoneId,
                hint.AggregateId.Value);
            await Page!.Navigation.PushModalAsync(page);
            return;
        }

        if (hint.AggregateType == "shift_exchange")
        {
            await api.GetExchangeAsync(hint.AggregateId.Value, ct);
            ct.ThrowIfCancellationRequested();
            var page = new ShiftExchangePage(
                api,
                access,
                () => RefreshVisibleAsync(),
                null,
                "replacement",
                hint.AggregateId.Value,
                null,
                null,
                false);
            await Page!.Navigation.PushModalAsync(page);
            return;
        }

        // Both bounds must be present; if either is missing, control drops through to the
        // occurrence fallback below.
        if (hint.AggregateType == "shift_availability" &&
            hint.TargetStart is { } availabilityStart &&
            hint.TargetEnd is { } availabilityEnd)
        {
            var limitedAccess = !access.CanAccess("firedb.shiftplanning.availability.read");
            // Caps the range at 366 days: a 500-day span ends at start plus 366 days, while a
            // 30-day span keeps its own end.
            var availabilityTo = availabilityEnd - availabilityStart > TimeSpan.FromDays(366)
                ? availabilityStart.AddDays(366)
                : availabilityEnd;

            await api.GetAbsenceConflictsAsync(
                limitedAccess,
                availabilityStart,
                availabilityTo,
                0,
                null,
                ct,
                hint.AggregateId.Value);

            ct.ThrowIfCancellationRequested();
            var timeZoneId = (calendars.SelectedItem as ShiftCalendarSummary)?.TimeZone ?? "Europe/Berlin";
            var page = new ShiftInternalAvailabilityPage(
                api,
                access,
                limitedAccess,
                timeZoneId,
                null,
                availabilityStart,
                availabilityTo,
                hint.AggregateId.Value);
            await Page!.Navigation.PushModalAsync(page);
            return;
        }

        // Fallback for other aggregate types, or for an availability hint without both bounds.
        if (hint.OccurrenceId is { } hintOccurrenceId)
        {
            await ShowDetailAsync(hintOccurrenceId);
        }
    }

    private async Task OpenStaffingPlannerAsync(ShiftOccurrenceDetail item)
    {
        // The flag blocks a second planner while one is open; it is reset when the planner closes or on failure.
        if (staffingOpen || Page is null)
        {
            return;
        }

        staffingOpen = true;
        try
        {
            var roles = item.AssignmentRoles;
            // Both a null and an empty role list trigger the fetch, and with no cts the call runs
            // without a cancellation token.
            if (roles is not { Count: > 0 })
            {
                roles = await api.GetAssignmentRolesAsync(item.CalendarId, cts?.Token ?? CancellationToken.None);
            }

            // Copies the record with the roles filled in, so the planner and the reload callback
            // both use the completed item.
            item = item with { AssignmentRoles = roles };

            // A missing selection throws here; the general catch below resets the flag and shows
            // the message as an alert.
            var ortswehrId = (calendars.SelectedItem as ShiftCalendarSummary)?.OrtswehrId
                ?? throw new InvalidOperationException("Die Ortswehr des ausgewählten Kalenders fehlt.");

            var page = new ShiftStaffingPlannerPage(
                api,
                access,
                memberStore,
                vehicleApi,
                item,
                ortswehrId,
                async () => { await LoadAsync(); await ShowDetailAsync(item.OccurrenceId); });
            // The refresh is started without being awaited, so closing the planner does not wait
            // for the reload.
            page.Closed += (_, _) => { staffingOpen = false; _ = RefreshVisibleAsync(); };
            await Page.Navigation.PushModalAsync(page);
        }
        catch (OperationCanceledException)
        {
            // Cancellation only clears the flag and shows nothing to the user.
            staffingOpen = false;
        }
        catch (ShiftPlanningApiException exception)
        {
            staffingOpen = false;
            ShowError(exception);
        }
        catch (Exception exception)
        {
            staffingOpen = false;
            await Alert(
                "Besetzung planen",
                $"Der Besetzungsplaner konnte nicht geöffnet werden.\n{exception.Message}");
        }
    }
}
