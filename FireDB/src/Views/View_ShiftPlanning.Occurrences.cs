/*
 * Draws the shift planning screen's year overview, the calendar button for each shift occurrence
 * and the side rail that shows one occurrence's details and actions. A month button in the year
 * grid sets the anchor date and month mode, then reloads through LoadAsync, and each occurrence
 * button calls ShowDetailAsync. ShowDetailAsync fetches the occurrence and integration hints, then
 * rebuilds the rail, guarded by a generation counter and a linked cancellation source so only the
 * newest request renders. Rail buttons hand the occurrence to the editing, staffing, exchange and
 * availability flows, and buttons only appear where the access checks allow them.
 */
namespace FireDB.Views;

using System.Globalization;
using System.Net;
using FireDB.Services;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.ShiftPlanning;
using FireDB.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

public sealed partial class View_ShiftPlanning : ContentView, IDisposable
{
    private void RenderYear(ShiftYearSummary summary)
    {
        // The grid is emptied of children and of row and column definitions before rebuilding, so
        // a repeated render does not stack extra rows or columns onto the previous layout.
        this.planner.Clear();
        this.planner.RowDefinitions.Clear();
        this.planner.ColumnDefinitions.Clear();
        for (var column = 0; column < 4; column++)
        {
            this.planner.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }
        for (var row = 0; row < 3; row++)
        {
            this.planner.RowDefinitions.Add(new RowDefinition(new GridLength(150)));
        }
        // Months fill a 4-wide by 3-high grid row by row: month 7 gives column (7-1)%4 = 2 and row
        // (7-1)/4 = 1, and month 12 lands at column 3, row 2.
        foreach (var month in summary.Months)
        {
            // Without staffing counts the label gets no staffing line; otherwise a missing key
            // such as "partial" shows the dictionary's default value rather than throwing.
            var summaryText = month.StaffingCounts is null
                ? ""
                : "\n" + month.StaffingCounts.GetValueOrDefault("complete") + " vollständig · " +
                  month.StaffingCounts.GetValueOrDefault("partial") + " teilweise · " +
                  month.StaffingCounts.GetValueOrDefault("unfilled") + " unbesetzt";
            var button = Button(
                CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month.Month) + "\n" +
                month.OccurrenceCount + " Schichten\n" +
                month.CancelledCount + " storniert" + summaryText,
                "ShiftPlanning_Month_" + month.Month);
            // A height of -1 clears any fixed height request, so with Fill options the button
            // stretches to its 150-unit grid row.
            button.HeightRequest = -1;
            button.HorizontalOptions = LayoutOptions.Fill;
            button.VerticalOptions = LayoutOptions.Fill;
            button.Clicked += async (_, _) =>
            {
                // Clicking drills into the month: the anchor moves to day 1 of that month,
                // converted through CalendarUtc, and the view reloads in month mode.
                this.anchor = this.CalendarUtc(new DateTime(summary.Year, month.Month, 1));
                this.mode = ShiftPlanningPeriodMode.Month;
                await this.LoadAsync();
            };
            this.planner.Add(button, (month.Month - 1) % 4, (month.Month - 1) / 4);
        }
        this.range.Text = summary.Year.ToString(CultureInfo.InvariantCulture);
    }

    private Button EventButton(ShiftOccurrenceSummary item)
    {
        // Each optional line (vehicle, own role, series) starts with its own newline and collapses
        // to an empty string when absent, so the label never gets blank lines.
        var vehicle = string.IsNullOrWhiteSpace(item.VehicleDisplayName)
            ? string.Empty : "\n" + item.VehicleDisplayName;
        // The own role line is added only when the view is in own mode and the occurrence carries
        // a non-blank role name.
        var ownRole = this.own && !string.IsNullOrWhiteSpace(item.OwnAssignmentRoleName)
            ? "\nMeine Funktion: " + item.OwnAssignmentRoleName : string.Empty;
        var series = item.SeriesId is null ? string.Empty
            : "\n↻ " + item.SeriesName + (item.IsSeriesException ? " · Ausnahme" : string.Empty);
        var button = Button(
            this.CalendarLocal(item.StartsAtUtc).ToString("HH:mm") + "–" +
            this.CalendarLocal(item.EndsAtUtc).ToString("HH:mm") + "\n" +
            item.Title + "\n" + item.ShiftTypeName + vehicle + ownRole + series + "\n" +
            StaffingText(item),
            "ShiftPlanning_Event_" + item.OccurrenceId);
        // The shift type colour is applied before layout options; an invalid colour string leaves
        // the button's default colours in place.
        ApplyShiftTypeColor(button, item.ShiftTypeColor);
        button.HeightRequest = -1;
        button.HorizontalOptions = LayoutOptions.Fill;
        button.VerticalOptions = LayoutOptions.Fill;
        // The click handler captures only the occurrence id, so the rail always shows freshly
        // fetched detail rather than this summary.
        button.Clicked += async (_, _) => await this.ShowDetailAsync(item.OccurrenceId);
        return button;
    }

    private static void ApplyShiftTypeColor(Button button, string value)
    {
        // Surrounding whitespace and any leading '#' characters are removed, so " #1e40af" and
        // "1E40AF" both reach the parser as six hex digits.
        var normalized = value?.Trim().TrimStart('#');
        // Only exactly six hex digits are accepted; null, three-digit shorthand or eight-digit
        // ARGB values return early and change nothing. Six digits cannot overflow int.
        if (normalized is null || normalized.Length != 6 ||
            !int.TryParse(normalized, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            return;
        }
        button.BackgroundColor = Color.FromArgb("#" + normalized);
        var red = (rgb >> 16) & 0xff;
        var green = (rgb >> 8) & 0xff;
        var blue = rgb & 0xff;
        // Weighted luminance on a 0–1 scale: for FFCC00, (0.2126·255 + 0.7152·204 + 0.0722·0)/255
        // ≈ 0.785, above 0.55, so dark text and a slate border are used; for 1E40AF it is ≈ 0.254,
        // giving white text.
        var luminance = (0.2126 * red + 0.7152 * green + 0.0722 * blue) / 255;
        button.TextColor = luminance > 0.55 ? Color.FromArgb("#172033") : Colors.White;
        // On dark backgrounds the border matches the background, so no separate outline shows.
        button.BorderColor = luminance > 0.55 ? Color.FromArgb("#64748B") : button.BackgroundColor;
    }

    private async Task<bool> ShowDetailAsync(Guid id)
    {
        // Each call bumps the generation and replaces the detail cancellation source. The source
        // is linked to the view-wide token, so closing the view also cancels the detail load, and
        // a newer click cancels the older fetch.
        this.selectedDetailId = id;
        var generation = Interlocked.Increment(ref this.detailGeneration);
        this.detailCts?.Cancel();
        this.detailCts?.Dispose();
        this.detailCts = CancellationTokenSource.CreateLinkedTokenSource(this.cts?.Token ?? CancellationToken.None);
        var detailToken = this.detailCts.Token;
        try
        {
            var item = await this.api.GetOccurrenceAsync(id, this.own, detailToken);
            // Integration hints are requested for every assigned member id, using the same own
            // flag and token as the occurrence fetch.
            var hints = await ShiftIntegrationHints.Load(this.api, (item.Assignments ?? []).Select(static a => a.MemberId), this.own, detailToken);
            // After both awaits, rendering goes ahead only if the view is still alive, no newer
            // detail request has started and this request was not cancelled; otherwise the rail
            // keeps the newer content.
            if (this.disposed || generation != this.detailGeneration || detailToken.IsCancellationRequested) return false;
            this.rail.Clear();
            this.rail.Add(Text("Schichtdetail", true));
            this.rail.Add(Text(item.Title, true));
            this.rail.Add(Text(this.CalendarLocal(item.StartsAtUtc).ToString("f") + " – " +
                                    this.CalendarLocal(item.EndsAtUtc).ToString("t")));
            this.rail.Add(Text("Status: " + item.Status));
            // The publish button needs both a draft occurrence and the manage permission.
            if (item.Status == "draft" && this.access.CanAccess("firedb.shiftplanning.manage"))
            {
                var publish = Button("Schicht veröffentlichen", "ShiftPlanning_Publish");
                publish.Clicked += async (_, _) => await this.PublishOccurrenceAsync(item);
                this.rail.Add(publish);
            }
            if (item.TimeEvidenceCount > 0)
            {
                this.rail.Add(Text("Dienstzeitnachweise: " + item.TimeEvidenceCount, true));
            }
            if (item.ReplacementNeededCount > 0)
            {
                this.rail.Add(Text("Abwesenheitskonflikt · Ersatzbedarf: " + item.ReplacementNeededCount, true));
                var conflicts = Button("Konflikte / Vertretung anfragen", "ShiftPlanning_AbsenceConflicts");
                conflicts.Clicked += async (_, _) => await this.OpenInternalAvailabilityAsync(this.own, item);
                this.rail.Add(conflicts);
            }
            if (item.ExchangeCounts.Count > 0)
            {
                // Exchange request counts are shown as "key: value" pairs joined with a middle
                // dot.
                this.rail.Add(Text("Anfragen: " + string.Join(" · ", item.ExchangeCounts.Select(x => x.Key + ": " + x.Value))));
            }
            if (item.SeriesId is { } seriesId)
            {
                this.rail.Add(Text("Serie: " + (item.SeriesName ?? seriesId.ToString()) +
                                         (item.IsSeriesException ? " · individuelle Ausnahme" : string.Empty)));
            }
            this.rail.Add(Text("Kalender: " + item.CalendarName + "\nTyp: " + item.ShiftTypeName + "\nFahrzeug: " + (item.VehicleDisplayName ?? "–")));
            var assignments = item.Assignments ?? [];
            var roles = item.AssignmentRoles ?? [];
            var history = item.History ?? [];
            // A copy with empty lists in place of null assignments, roles and history is passed to
            // the edit, staffing, cancel, own-shift and assignment handlers.
            var safeItem = item with { Assignments = assignments, AssignmentRoles = roles, History = history };
            this.rail.Add(Text(StaffingText(item), true));
            this.rail.Add(Text(ShiftQualificationPresentation.StatusText(item.QualificationStatus)));
            this.rail.Add(Text("Externe Verfügbarkeit ist nur eine Zusatzinformation und ändert keine Besetzung."));
            foreach (var vehicle in item.Vehicles)
            {
                this.rail.Add(Text(vehicle.VehicleDisplayName + ": " + (vehicle.ProfileId is null
                    ? "kein Besetzungsprofil"
                    : vehicle.FilledSlots + "/" + vehicle.RequiredSlots + " Slots besetzt · " +
                      vehicle.OpenSlots + " offen")));
            }
            // Own actions only consider this member's assignments still in "assigned" status, and
            // the whole block is hidden for cancelled occurrences.
            var ownAssignments = assignments.Where(a => a.IsOwn && a.Status == "assigned").ToList();
            if (ownAssignments.Count > 0 && item.Status != "cancelled")
            {
                this.rail.Add(Text("Meine Schichtaktionen", true));
                var openOwnShift = Button("Eigene Schicht öffnen", "ShiftPlanning_OpenOwnShift");
                openOwnShift.Clicked += async (_, _) => await this.OpenOwnShiftAsync(safeItem);
                this.rail.Add(openOwnShift);
                if (this.access.CanAccess("firedb.shiftplanning.availability.own.manage"))
                {
                    var ownAbsence = Button("Abwesenheit eintragen", "ShiftPlanning_AddOwnAbsence");
                    ownAbsence.Clicked += async (_, _) => await this.OpenInternalAvailabilityAsync(true, item);
                    this.rail.Add(ownAbsence);
                }
                if (this.access.CanAccess("firedb.shiftplanning.exchange.request"))
                {
                    foreach (var ownAssignment in ownAssignments)
                    {
                        // With a single own assignment the button label stays generic; with
                        // several, the role name is appended so each replacement button can be
                        // told apart.
                        var label = ownAssignments.Count == 1
                            ? "Vertretung auswählen"
                            : "Vertretung auswählen · " + ownAssignment.RoleDisplayName;
                        var button = Button(label, "ShiftPlanning_SelectReplacement_" + ownAssignment.AssignmentId);
                        button.Clicked += async (_, _) => await this.OpenOwnReplacementAsync(item, ownAssignment);
                        this.rail.Add(button);
                    }
                }
            }
            this.rail.Add(Text("Besetzung und Verfügbarkeit", true));
            foreach (var assignment in assignments)
            {
                // Any value other than "unavailable" or "available", including "not_declared" or
                // null, is shown as "Nicht angegeben".
                var availability = assignment.InternalAvailability switch
                {
                    "unavailable" => "Abwesend", "available" => "Verfügbar", _ => "Nicht angegeben"
                };
                // A participation time span is appended only when both start and end are present.
                var range = assignment.ParticipationStartUtc is { } a && assignment.ParticipationEndUtc is { } b
                    ? " · " + this.CalendarLocal(a).ToString("HH:mm") + "–" +
                      this.CalendarLocal(b).ToString("HH:mm")
                    : string.Empty;
                var button = Button(
                    (assignment.MemberDisplayName ?? assignment.MemberId.ToString()) + " · " +
                    assignment.RoleDisplayName + (assignment.VehicleDisplayName is null ? string.Empty : " · " + assignment.VehicleDisplayName) +
                    " · " + availability + range,
                    "ShiftPlanning_Assignment_" + assignment.AssignmentId);
                // Assignment buttons are listed for everyone but can only be clicked with the
                // manage permission.
                button.IsEnabled = this.access.CanAccess("firedb.shiftplanning.manage");
                button.Clicked += async (_, _) => await this.EditAssignmentAsync(safeItem, assignment);
                this.rail.Add(button);
                // The first hint with a matching member id is shown under the assignment; members
                // without hints get no extra line.
                if (hints.FirstOrDefault(a => a.MemberId == assignment.MemberId) is { } hint)
                    this.rail.Add(Text(hint.Hint));
                // An availability window is shown only when availability was declared and both of
                // its bounds exist.
                if (assignment.InternalAvailability != "not_declared" && assignment.AvailabilityStartUtc is { } start &&
                    assignment.AvailabilityEndUtc is { } end)
                    this.rail.Add(Text(availability + ": " + this.CalendarLocal(start).ToString("dd.MM. HH:mm") +
                        "–" + this.CalendarLocal(end).ToString("dd.MM. HH:mm")));
                // A confirmed replacement needs a member id and both bounds. Status "completed"
                // reads as released; any other status reads as acceptance confirmed.
                if (assignment.ReplacementMemberId is not null && assignment.ReplacementStartUtc is { } replacementStart &&
                    assignment.ReplacementEndUtc is { } replacementEnd)
                    this.rail.Add(Text("Bestätigte Vertretung: " +
                        (assignment.ReplacementMemberDisplayName ?? "Mitglied") + " · " +
                        this.CalendarLocal(replacementStart).ToString("dd.MM. HH:mm") + "–" +
                        this.CalendarLocal(replacementEnd).ToString("dd.MM. HH:mm") + " · " +
                        (assignment.ReplacementStatus == "completed" ? "freigegeben" : "Annahme bestätigt"), true));
                // A swap request is offered only for the member's own assigned slot in a
                // non-cancelled occurrence whose start is still in the future, and only with
                // exchange permission.
                if (assignment.Status == "assigned" && item.Status != "cancelled" && item.StartsAtUtc > DateTimeOffset.UtcNow &&
                    this.access.CanAccess("firedb.shiftplanning.exchange.request") && assignment.IsOwn)
                {
                    var swap = Button("Tausch anfragen", "ShiftPlanning_Swap_" + assignment.AssignmentId);
                    swap.Clicked += async (_, _) => await this.OpenExchangeAsync(assignment.AssignmentId, "swap");
                    this.rail.Add(swap);
                }
            }
            this.rail.Add(Text("Verlauf", true));
            // Only the first ten history entries are shown, in the order the API returned them.
            foreach (var entry in history.Take(10))
                this.rail.Add(Text(this.CalendarLocal(entry.OccurredAt).ToString("g") + " · " + entry.EventType));
            if (this.access.CanAccess("firedb.shiftplanning.manage"))
            {
                // For a series occurrence, the label makes clear that editing affects this
                // occurrence only; series-wide edit, extend and deactivate get their own buttons
                // below.
                var edit = Button(item.SeriesId is null ? "Bearbeiten" : "Nur diese Schicht bearbeiten", "ShiftPlanning_Edit");
                edit.Clicked += async (_, _) => await this.EditOccurrenceAsync(safeItem);
                this.rail.Add(edit);
                if (item.SeriesId is { } editableSeriesId)
                {
                    var seriesEdit = Button("Serie bearbeiten", "ShiftPlanning_EditSeries");
                    seriesEdit.Clicked += async (_, _) => await this.EditSeriesByIdAsync(editableSeriesId);
                    this.rail.Add(seriesEdit);
                    var extend = Button("Serie erweitern", "ShiftPlanning_ExtendSeries");
                    extend.Clicked += async (_, _) => await this.ExtendSeriesAsync(editableSeriesId);
                    this.rail.Add(extend);
                    var deactivate = Button("Serie deaktivieren", "ShiftPlanning_DeactivateSeries");
                    deactivate.Clicked += async (_, _) => await this.DeactivateSeriesAsync(editableSeriesId);
                    this.rail.Add(deactivate);
                }
                var assignmentsButton = Button("Besetzung anpassen", "ShiftPlanning_EditAssignments");
                assignmentsButton.Clicked += async (_, _) => await this.OpenStaffingPlannerAsync(safeItem);
                this.rail.Add(assignmentsButton);
                var cancel = Button("Stornieren", "ShiftPlanning_Cancel");
                cancel.Clicked += async (_, _) => await this.CancelOccurrenceAsync(safeItem);
                this.rail.Add(cancel);
            }
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (ShiftPlanningApiException exception)
        {
            // A failure from a request that has since been superseded returns without touching the
            // rail, so it cannot overwrite newer detail.
            if (generation != this.detailGeneration)
            {
                return false;
            }
            this.rail.Clear();
            // A 404 from the API reads as not found or not visible; every other API status gets a
            // generic load failure message.
            this.rail.Add(Text(exception.StatusCode == HttpStatusCode.NotFound
                ? "Schicht nicht gefunden oder nicht sichtbar."
                : "Detail konnte nicht geladen werden."));
            return false;
        }
        catch (Exception)
        {
            // Other exceptions, for example from building the rail, replace the rail with a
            // heading and a rendering failure message, again only for the newest request.
            if (generation != this.detailGeneration)
            {
                return false;
            }
            this.rail.Clear();
            this.rail.Add(Text("Schichtdetail", true));
            this.rail.Add(Text("Das Schichtdetail konnte nicht dargestellt werden."));
            return false;
        }
    }

    private async Task OpenOwnShiftAsync(ShiftOccurrenceDetail item)
    {
        // Without a host page there is nothing to push a modal onto, and after disposal navigation
        // is skipped.
        if (this.Page is null || this.disposed)
        {
            return;
        }

        // The modal page gets callbacks instead of view state: local time conversion, own absence
        // entry and a replacement flow bound to this occurrence.
        var page = new ShiftOwnOccurrencePage(
            item,
            value => this.CalendarLocal(value),
            async () => await this.OpenInternalAvailabilityAsync(true, item),
            async assignment => await this.OpenOwnReplacementAsync(item, assignment));
        await this.Page.Navigation.PushModalAsync(page);
    }

    private async Task OpenOwnReplacementAsync(
        ShiftOccurrenceDetail item,
        ShiftAssignmentSummary assignment)
    {
        // A shift that has already ended (end time at or before now) is refused with an alert; a
        // shift that is running can still request a replacement.
        if (item.EndsAtUtc <= DateTimeOffset.UtcNow)
        {
            await this.Alert(
                "Vertretung auswählen",
                "Für eine bereits beendete Schicht kann keine neue Vertretung angefragt werden.");
            return;
        }

        // The replacement window uses the assignment's own participation bounds, and each missing
        // bound falls back separately to the occurrence start or end.
        await this.OpenExchangeAsync(
            assignment.AssignmentId,
            "replacement",
            assignment.ParticipationStartUtc ?? item.StartsAtUtc,
            assignment.ParticipationEndUtc ?? item.EndsAtUtc);
    }
}
