/*
 * Exercises the shift planner end to end through the shell. OpenAsync seeds stations and members
 * and opens the planner as admin. The helper methods return command arrays that Run executes in
 * order, and Held copies a server collection under the Gate lock so tests can check what was
 * stored. Most tests build on WithShift, which creates a calendar, two roles, a shift type and one
 * published shift on Monday, then reach the shifts' week through WeekOfTheShifts before clicking
 * shift buttons. Some tests switch user with As, and one theory calls the shared coverage
 * calculation directly, with no shell.
 */
using System.Text.Json.Nodes;
using FireDB.Server;
using Microsoft.Maui.Graphics;
using Xunit;

namespace FireDB.Tests;

public class ShellShiftPlanningTests
{
    /// <summary>
    /// Route prefix of the planner's server collections; Held appends a route such as occurrences
    /// or assignments to it.
    /// </summary>
    private const string Sp = "api/v1/shiftplanning/";

    // The shifts' Monday: the next one after today; every date typed and expected is formatted from it (Utc: a local time of the calendar's zone in UTC).
    private static readonly DateTime Monday = DateOnly.FromDateTime(DateTime.Today.AddDays(7 - ((int)DateTime.Today.DayOfWeek + 6) % 7)).ToDateTime(TimeOnly.MinValue);
    // The app runs under de-DE (a German workstation): dates are typed and shown as there.
    private static readonly System.Globalization.CultureInfo De = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
    /// <summary>
    /// Treats the time as wall-clock time in Europe/Berlin, converts it to UTC and prints a literal
    /// +00:00 offset, the form the stored starts are compared in. 08:00 on a winter day becomes
    /// 07:00, and on a summer day 06:00.
    /// </summary>
    private static string Utc(DateTime local) => TimeZoneInfo.ConvertTimeToUtc(local, TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin")).ToString("yyyy-MM-ddTHH:mm:ss+00:00");

    /// <summary>
    /// Member ids are fixed for the whole run, so every test seeds the same two ids and command
    /// names such as Staffing_GeneralCandidate_ can embed them.
    /// </summary>
    private static readonly string Max = Guid.NewGuid().ToString("D"), Erika = Guid.NewGuid().ToString("D");

    /// <summary>The server holds two stations and two members of Nord (max, erika; password pw); the admin logs in and opens the Schichtplan tile.</summary>
    private static async Task<Shell> OpenAsync()
    {
        var shell = await Shell.StartAsync();
        // Stations go through the server's own Create path, which assigns their ids. The calendar
        // test expects Nord as station 1 and Süd as 2, and the members below refer to station 1.
        foreach (var name in new[] { "Nord", "Süd" })
            Collections.Create(shell.Server.State, Collections.Info("ortswehr"), new JsonObject { ["ortswehr_name"] = name });
        foreach (var (id, user, first) in new[] { (Max, "max", "Max"), (Erika, "erika", "Erika") })
            shell.Server.State.Collection("mitglied-quavivel").Add(new JsonObject { ["mitglied_id"] = id, ["APP_USERNAME"] = user, ["APP_PASSWORT"] = "pw", ["VORNAME"] = first, ["NACHNAME"] = "Muster", ["ortswehr_id"] = 1 });
        // The admin's login commands followed by the two tile clicks, run as one array.
        shell.Run([.. Shell.Login(), "click BtnAdmin", "click Schichtplan"]);
        return shell;
    }

    /// <summary>
    /// Copies the list while holding Gate, so the count and order stay stable. The JsonObjects in
    /// it are the server's own, so tests can read a field such as status that changes after the
    /// copy was taken.
    /// </summary>
    private static List<JsonObject> Held(Shell shell, string route) { lock (shell.Server.State.Gate) return [.. shell.Server.State.Collection(Sp + route)]; }

    /// <summary>A calendar from the planner's first-run rail, two roles, and a shift type that requires both.</summary>
    private static string[] SetUp(Shell shell, string calendar = "Plan Nord") =>
    [
        "click ShiftPlanning_CreateCalendar", "Nord", calendar,
        "click ♟   Besetzungsrollen",
        "click ShiftRoles_Create", "type ShiftRoles_Name Maschinist", "type ShiftRoles_Code MA", "click ShiftRoles_Save",
        "click ShiftRoles_Create", "type ShiftRoles_Name Gruppenführer", "type ShiftRoles_Code GF", "click ShiftRoles_Save",
    ];

    [Fact]
    public async Task CalendarsShiftTypesAndRolesAreCreated()
    {
        await using var shell = await OpenAsync();
        var page = shell.Run(SetUp(shell));
        Assert.Contains("Verfügbare Rollen · 2", page);
        // Roles are stored in creation order with their codes as typed.
        Assert.Equal(["MA", "GF"], Held(shell, "assignment-roles").Select(r => (string?)r["code"]));

        // A second role under a code the calendar already has is refused.
        page = shell.Run("click ShiftRoles_Create", "type ShiftRoles_Name Melder", "type ShiftRoles_Code ma", "click ShiftRoles_Save");
        // The lower-case code ma collides with MA, so the duplicate check ignores case. The
        // refusal is an alert that OK closes before the count is checked.
        Assert.Contains("(duplicate_code)", page);
        shell.Run("OK");
        Assert.Equal(2, Held(shell, "assignment-roles").Count);

        // Role ids name the requirement inputs, one ShiftTypes_Requirement_ entry per role, in
        // role order.
        var roles = Held(shell, "assignment-roles").Select(r => (string?)r["assignment_role_id"]).ToList();
        shell.Run("click ▤   Schichttypen", "click ShiftTypes_Create", "type ShiftTypes_Code TD");
        // Saving with only a code fails the required-fields check, and OK clears the alert before
        // the form is completed.
        Assert.Contains("Bezeichnung und eindeutiger Code sind erforderlich.", shell.Run("click ShiftTypes_Save"));
        shell.Run("OK");
        // Tagdienst gets 720 minutes and counts of 1 for Maschinist and 2 for Gruppenführer.
        // Nachtdienst is saved with no duration or counts typed.
        page = shell.Run("type ShiftTypes_Name Tagdienst", "type ShiftTypes_Duration 720", $"type ShiftTypes_Requirement_{roles[0]} 1", $"type ShiftTypes_Requirement_{roles[1]} 2", "click ShiftTypes_Save",
            "click ShiftTypes_Create", "type ShiftTypes_Name Nachtdienst", "type ShiftTypes_Code ND", "click ShiftTypes_Save");
        Assert.Contains("Tagdienst", page);
        Assert.Contains("Nachtdienst", page);
        var types = Held(shell, "types");
        Assert.Equal(["TD", "ND"], types.Select(t => (string?)t["code"]));
        // Requirements keep role order, and each one carries the role's display name along with
        // its count.
        Assert.Equal([1, 2], types[0]["requirements"]!.AsArray().Select(q => (int)q!["required_count"]!));
        Assert.Equal("Gruppenführer", (string?)types[0]["requirements"]![1]!["display_name"]);

        // A second calendar through the calendar catalog, at the other station.
        page = shell.Run("click ▣   Kalender", "click ShiftCalendars_Create", "pick ShiftCalendars_Station Süd", "type ShiftCalendars_Name Plan Süd", "click ShiftCalendars_Save");
        Assert.Contains("Verfügbare Kalender · 2", page);
        // Pairs each calendar's station id with its name: the first-run calendar went to Nord and
        // the catalog one to Süd.
        Assert.Equal([(1, "Plan Nord"), (2, "Plan Süd")], Held(shell, "calendars").Select(c => ((int)c["ortswehr_id"]!, (string)c["name"]!)));
    }

    /// <summary>Set-up, a shift type requiring one of each role, back to the planner (reloaded), and one single shift on the next Monday 08:00.</summary>
    private static string[] WithShift(Shell shell)
    {
        // The set-up commands run here at once, not in the returned list, because the requirement
        // inputs are named by role ids that exist only after the roles are saved.
        shell.Run(SetUp(shell));
        var roles = Held(shell, "assignment-roles").Select(r => (string?)r["assignment_role_id"]).ToList();
        // The returned commands go back to the main page and select all calendars. They then add a
        // single shift from its kind, title, shift type, status, start typed as dd.MM.yyyy HH:mm,
        // and yes to confirm. The type needs one of each role, so a fresh shift shows 0/2 slots.
        return ["click ▤   Schichttypen", "click ShiftTypes_Create", "type ShiftTypes_Name Tagdienst", "type ShiftTypes_Code TD",
            $"type ShiftTypes_Requirement_{roles[0]} 1", $"type ShiftTypes_Requirement_{roles[1]} 1", "click ShiftTypes_Save",
            "click ▦   Hauptseite", "click ShiftPlanning_All",
            "click ShiftPlanning_Add", "Einzelschicht", "Frühdienst", "Tagdienst", "published", $"{Monday:dd.MM.yyyy} 08:00", "yes"];
    }

    // The planner opens on the current week (the calendar's time zone): the week of the shifts (Monday) is that one or the next.
    private static string WeekOfTheShifts(Shell shell) =>
        shell.Host.Show() is var page && page.Contains($"{Monday.ToString("dd. MMM", De)} – {Monday.AddDays(6).ToString("dd. MMM yyyy", De)}") ? page : shell.Run("click ShiftPlanning_Next");

    [Fact]
    public async Task SingleShiftsAndASeriesAreCreatedAndOneOccurrenceIsChangedAndCancelled()
    {
        await using var shell = await OpenAsync();
        shell.Run(WithShift(shell));
        // Every second week: the preview lists the Tuesdays of every other week; not saved.
        var page = shell.Run("click ShiftPlanning_Add", "Wiederkehrende Schicht", "Wache", "Tagdienst", $"{Monday:dd.MM.yyyy}", "18:00", "Wöchentlich", "Alle 2 Wochen", "Di", "Nach Anzahl", "3");
        // Monday plus 1, 15 and 29 days are Tuesdays two weeks apart, joined by a newline and two
        // spaces as the preview lists them. The first Tuesday is the day after the Monday start
        // date.
        Assert.Contains(string.Join("\n  ", new[] { 1, 15, 29 }.Select(d => Monday.AddDays(d).ToString("ddd, dd.MM.", De))), page);
        // Answering no discards the previewed series, so none of its occurrences are stored.
        shell.Run("no");
        page = shell.Run("click ShiftPlanning_Add", "Wiederkehrende Schicht", "Wache", "Tagdienst", $"{Monday:dd.MM.yyyy}", "18:00", "Wöchentlich", "Jeden Woche", "Di,Do", "Nach Anzahl", "4");
        // Tuesdays and Thursdays every week, stopped after four: Monday plus 1, 3, 8 and 10 days.
        Assert.Contains(string.Join("\n  ", new[] { 1, 3, 8, 10 }.Select(d => Monday.AddDays(d).ToString("ddd, dd.MM.", De))), page);
        shell.Run("yes");
        page = WeekOfTheShifts(shell);
        // The single shift runs 08:00–16:00 with both required slots open. The series occurrences
        // start at 18:00 and end at 02:00 the next day, eight hours like the single shift.
        Assert.Contains("08:00–16:00 / Frühdienst / Tagdienst / Besetzung: 0/2 Slots · 2 offen · Unbesetzt", page);
        Assert.Contains("18:00–02:00 / Wache / Tagdienst / ↻ Wache", page);
        var shifts = Held(shell, "occurrences");
        // The single shift and then the four series days, in the order they were created.
        Assert.Equal(5, shifts.Count);
        // Stored starts have a zero offset, so zzz prints +00:00 and the strings match Utc's form.
        Assert.Equal([Utc(Monday.AddHours(8)), .. new[] { 1, 3, 8, 10 }.Select(d => Utc(Monday.AddDays(d).AddHours(18)))],
            shifts.Select(o => ((DateTimeOffset)o["starts_at_utc"]!).ToString("yyyy-MM-ddTHH:mm:sszzz")));

        // One occurrence of the series is moved to 19:00, another is cancelled.
        var moved = (string)shifts[1]["occurrence_id"]!; var cancelled = (string)shifts[2]["occurrence_id"]!;
        // shifts[1] is the first Tuesday and shifts[2] the first Thursday of the series. The edit
        // takes title, type, status and the new start, and it moves only that occurrence.
        page = shell.Run($"click ShiftPlanning_Event_{moved}", "click ShiftPlanning_Edit", "Wache spät", "Tagdienst", "published", $"{Monday.AddDays(1):dd.MM.yyyy} 19:00", "yes");
        // The history lists the newest entry first, so updated sits above created.
        Assert.Matches("Verlauf\nLabel: .* · updated\nLabel: .* · created\n", page);
        page = shell.Run($"click ShiftPlanning_Event_{cancelled}", "click ShiftPlanning_Cancel", "yes");
        Assert.Matches("Verlauf\nLabel: .* · cancelled\nLabel: .* · created\n", page);
        Assert.Contains("19:00–03:00 / Wache spät / Tagdienst / ↻ Wache", page);
        Assert.Contains("Status: cancelled", page);
        shifts = Held(shell, "occurrences");
        // Editing one occurrence makes it a series exception with its own title and start.
        Assert.Equal(("Wache spät", Utc(Monday.AddDays(1).AddHours(19)), true), ((string)shifts[1]["title"]!, (string)shifts[1]["starts_at_utc"]!, (bool)shifts[1]["is_series_exception"]!));
        // Only the cancelled occurrence changes status; the others, the moved one included, stay
        // published.
        Assert.Equal(["published", "published", "cancelled", "published", "published"], shifts.Select(o => (string?)o["status"]));
    }

    /// <summary>
    /// Commands for one availability entry on a single day: dates typed as yyyy-MM-dd, times as
    /// HH:mm, and the status picked by its German label.
    /// </summary>
    private static string[] Availability(DateTime day, string from, string to, string status) =>
        ["click InternalAvailability_New", $"type Availability_StartDate {day:yyyy-MM-dd}", $"type Availability_StartTime {from}", $"type Availability_EndDate {day:yyyy-MM-dd}", $"type Availability_EndTime {to}",
         $"pick Availability_Status {status}", "click InternalAvailability_Save"];

    [Fact]
    public async Task AMemberRecordsAvailabilityAndThePlannerSeesIt()
    {
        await using var shell = await OpenAsync();
        // Only a calendar is created, with no roles or shifts, before the admin's own availability
        // view opens.
        shell.Run("click ShiftPlanning_CreateCalendar", "Nord", "Plan Nord", "click ShiftPlanning_InternalAvailability");
        // Speichern confirms the save. With no shifts there is nothing to overlap, hence 0
        // conflicts.
        var page = shell.Run([.. Availability(Monday, "06:00", "12:00", "Nicht verfügbar"), "Speichern"]);
        Assert.Contains("0 Überschneidungen.", page);
        // The list is opened before the second entry and again after its save, so the page shows
        // the refreshed list.
        page = shell.Run(["click InternalAvailability_List", .. Availability(Monday.AddDays(1), "08:00", "16:00", "Verfügbar"), "click InternalAvailability_List"]);
        Assert.Contains($"{Monday.AddDays(1):dd.MM.yyyy} 08:00–{Monday.AddDays(1):dd.MM.yyyy} 16:00", page);
        var held = Held(shell, "availability");
        // The picked labels are stored as the codes unavailable and available, in entry order.
        Assert.Equal(["unavailable", "available"], held.Select(a => (string?)a["status"]));
        Assert.All(held, a => Assert.Equal((string?)shell.Server.State.Admin!["mitglied_id"], (string?)a["member_id"]));

        // The planner's absences list shows both, marked as declared by the member; a service absence needs a member.
        page = shell.Run("click InternalAvailability_Close", "click ShiftPlanning_Absences", "click InternalAvailability_Range", $"type Availability_RangeStart {Monday.AddDays(-13):yyyy-MM-dd}", $"type Availability_RangeEnd {Monday.AddDays(17):yyyy-MM-dd}", "click InternalAvailability_ApplyRange");
        // The range from 13 days before to 17 days after Monday covers both entries. The absence
        // line adds its status text and aktiv.
        Assert.Contains($"{Monday:dd.MM.yyyy} 06:00–{Monday:dd.MM.yyyy} 12:00 · Intern nicht verfügbar · aktiv", page);
        Assert.Contains($"{Monday.AddDays(1):dd.MM.yyyy} 08:00–{Monday.AddDays(1):dd.MM.yyyy} 16:00", page);
        Assert.Contains("selbst erklärt", page);
        // In the planner's absences view the same form asks for a member id. With none typed, the
        // save is refused and the stored count stays at two.
        Assert.Contains("Vorhandene Mitglied-ID eingeben.", shell.Run(Availability(Monday.AddDays(2), "08:00", "16:00", "Nicht verfügbar")));
        Assert.Equal(2, Held(shell, "availability").Count);
    }

    // Each member's own notifications: the planner, not on the shift, gets none; Max gets his assignment and the shift's cancellation.
    [Fact]
    public async Task NotificationsFollowChangesAndAreMarkedRead()
    {
        await using var shell = await OpenAsync();
        // Seeds the Mitglied function area so that max, once logged in, finds the Schichtplan tile
        // under Funktionsbereich.
        MembersReachThePlanner(shell);
        shell.Run(WithShift(shell));
        var role = (string?)Held(shell, "assignment-roles")[0]["assignment_role_id"];
        var shift = (string)Held(shell, "occurrences").Single()["occurrence_id"]!;
        WeekOfTheShifts(shell);
        // Puts Max in the first role's first slot. This assignment and the cancellation below are
        // the two notices he counts later.
        shell.Run($"click ShiftPlanning_Event_{shift}", "click ShiftPlanning_EditAssignments", $"click Staffing_RequiredRole_{role}_1", $"click Staffing_GeneralCandidate_{Max}", "click Staffing_Save");
        var page = shell.Run($"click ShiftPlanning_Event_{shift}", "click ShiftPlanning_Cancel", "yes");
        // The counter belongs to the logged-in admin, who is not on the shift and holds none.
        Assert.Contains("Hinweise (0)", page);
        Assert.All(Held(shell, "notifications"), n => Assert.Equal(Max, (string?)n["member_id"]));

        // Logged in as max through the members' area, the planner's counter shows both notices.
        Assert.Contains("Hinweise (2)", shell.Run([.. As("max"), "click BtnFunktionsbereich", "click Schichtplan"]));
        var ids = Held(shell, "notifications").Select(n => (string)n["notification_id"]!).ToList();
        // Marking the first notice read on its own leaves the list at two entries, with a single
        // Ungelesen mark.
        page = shell.Run("click ShiftPlanning_Notifications", $"click ShiftNotifications_Read_{ids[0]}");
        Assert.Contains("2 Hinweise", page);
        Assert.Contains("Neue Zuweisung · ", page);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(page, "· Ungelesen"));
        // After the filter, the batch marks the selected second notice read. The list then shows
        // none, and every stored notice is flagged read.
        page = shell.Run("click ShiftNotifications_Filter", $"check Notification_Select_{ids[1]}", "click ShiftNotifications_ReadBatch");
        Assert.Contains("0 Hinweise", page);
        Assert.All(Held(shell, "notifications"), n => Assert.Equal(true, (bool?)n["is_read"]));
        Assert.Contains("Hinweise (0)", shell.Run("click ShiftNotifications_Close"));
    }

    // Max, on the shift as Maschinist (Erika and Tom optional, the Gruppenführer still open), enters his absence from his own shift
    // (an end before its start is refused first): his and the planner's conflict views show the shift, his participation and the
    // overlap; the planner counts the conflict, sees it on the shift as its replacement need and Max absent on the shift, and the shift's history.
    [Fact]
    public async Task AMembersAbsenceOverHisShiftIsAConflictForHimAndThePlanner()
    {
        await using var shell = await OpenAsync();
        var tom = Guid.NewGuid().ToString("D");
        // Tom is seeded without username or password; he only appears as an optional member.
        lock (shell.Server.State.Gate) shell.Server.State.Collection("mitglied-quavivel").Add(new JsonObject { ["mitglied_id"] = tom, ["VORNAME"] = "Tom", ["NACHNAME"] = "Muster", ["ortswehr_id"] = 1 });
        MembersReachThePlanner(shell);
        shell.Run(WithShift(shell));
        var role = (string?)Held(shell, "assignment-roles")[0]["assignment_role_id"];
        var shift = (string)Held(shell, "occurrences").Single()["occurrence_id"]!;
        WeekOfTheShifts(shell);
        // Max takes the first required slot; Erika and Tom are added as optional members.
        var page = shell.Run($"click ShiftPlanning_Event_{shift}", "click ShiftPlanning_EditAssignments", $"click Staffing_RequiredRole_{role}_1", $"click Staffing_GeneralCandidate_{Max}",
            "click Staffing_AddOptionalMember", $"click Staffing_GeneralCandidate_{Erika}", "click Staffing_AddOptionalMember", $"click Staffing_GeneralCandidate_{tom}", "click Staffing_Save");
        // Optional members do not count toward the slots, which stay at 1 of 2.
        Assert.Contains("Besetzung: 1/2 Slots · 1 offen · Teilweise besetzt", page);

        // ShiftPlanning_Mine switches max to his own plan before the shifts' week is reached.
        shell.Run([.. As("max"), "click BtnFunktionsbereich", "click Schichtplan", "click ShiftPlanning_Mine"]);
        WeekOfTheShifts(shell);
        // Only the end is typed. An end of 06:00 on Monday lies before the shift's 08:00 start,
        // and the entry is refused as invalid_range.
        page = shell.Run($"click ShiftPlanning_Event_{shift}", "click ShiftPlanning_OpenOwnShift", "click ShiftOwn_AddAbsence", $"type Availability_EndDate {Monday:dd.MM.yyyy}", "type Availability_EndTime 06:00", "click InternalAvailability_Save", "Speichern");
        Assert.Contains("Die Aktion wurde abgelehnt: invalid_range", page);
        // Retyping only the end time keeps the rest of the form. The absence now overlaps the
        // shift from 08:00 to 12:00, one conflict.
        page = shell.Run("type Availability_EndTime 12:00", "click InternalAvailability_Save", "Speichern");
        Assert.Contains("1 Überschneidungen.", page);
        Assert.Contains("Position Maschinist · Fahrzeug –", page);
        Assert.Contains($"Teilnahme {Monday:dd.MM.yyyy} 08:00–{Monday:dd.MM.yyyy} 16:00", page);
        Assert.Contains($"Konflikt {Monday:dd.MM.yyyy} 08:00–{Monday:dd.MM.yyyy} 12:00", page);
        var absence = Held(shell, "availability").Single();
        // Stored for Max as unavailable, with the end at Monday 12:00 Berlin time converted to
        // UTC.
        Assert.Equal((Max, "unavailable", Utc(Monday.AddHours(12))), ((string?)absence["member_id"], (string?)absence["status"], ((DateTimeOffset)absence["end_utc"]!).ToString("yyyy-MM-ddTHH:mm:sszzz")));

        // Back to the admin, whose credentials come from Shell.
        shell.Run([.. As(Shell.AdminUser, Shell.AdminPassword), "click BtnAdmin", "click Schichtplan"]);
        page = WeekOfTheShifts(shell);
        Assert.Contains("Abwesenheiten · Konflikte 1", page);
        // The shift line appends the conflict count to the staffing summary.
        Assert.Contains("Besetzung: 1/2 Slots · 1 offen · Teilweise besetzt · Abwesenheitskonflikte: 1", page);
        page = shell.Run($"click ShiftPlanning_Event_{shift}");
        Assert.Contains("Abwesenheitskonflikt · Ersatzbedarf: 1", page);
        // Saving the staffing added a staffing_changed entry above the creation.
        Assert.Matches("Verlauf\nLabel: .* · staffing_changed\nLabel: .* · created\n", page);
        Assert.Contains("Max Muster · Maschinist · Abwesend · 08:00–16:00", page);
        Assert.Contains($"Abwesend: {Monday:dd.MM.} 08:00–{Monday:dd.MM.} 12:00", page);
        // An optional member shows optional in place of a role name, and the response stays Nicht
        // angegeben.
        Assert.Contains("Erika Muster · optional · Nicht angegeben · 08:00–16:00", page);
        page = shell.Run("click ShiftPlanning_Absences", "click InternalAvailability_Conflicts");
        Assert.Contains($"Konflikt {Monday:dd.MM.yyyy} 08:00–{Monday:dd.MM.yyyy} 12:00", page);
    }

    /// <summary>
    /// Commands for one time entry on a single day, with dates as yyyy-MM-dd and times as HH:mm.
    /// </summary>
    private static string[] Time(DateTime day, string from, string to) =>
        ["click TimeEvidence_New", $"type TimeEvidence_StartDate {day:yyyy-MM-dd}", $"type TimeEvidence_StartTime {from}", $"type TimeEvidence_EndDate {day:yyyy-MM-dd}", $"type TimeEvidence_EndTime {to}", "click TimeEvidence_Save"];

    [Fact]
    public async Task TimeEntriesAreRecordedSubmittedApprovedAndExported()
    {
        await using var shell = await OpenAsync();
        shell.Run("click ShiftPlanning_CreateCalendar", "Nord", "Plan Nord", "click ShiftPlanning_TimeOwn");
        // Entries 11 and 10 days before Monday, so both lie in the past. Each is submitted and
        // confirmed, and Back returns to the list before the next one.
        shell.Run([.. Time(Monday.AddDays(-11), "08:00", "12:30"), "click TimeEvidence_Submit", "yes", "click TimeEvidence_Back", .. Time(Monday.AddDays(-10), "18:00", "20:00"), "click TimeEvidence_Submit", "yes"]);
        // An end before the start is refused, so only two entries reach the server.
        Assert.Contains("Das Ende muss nach dem Beginn liegen.", shell.Run(["click TimeEvidence_Back", .. Time(Monday.AddDays(-9), "10:00", "09:00")]));
        var page = shell.Run("click TimeEvidence_Close", "Schließen");
        // The approval tile counts the two submitted entries.
        Assert.Contains("Dienstzeiten freigeben (2)", page);
        var entries = Held(shell, "time-entries").Select(e => (string)e["entry_id"]!).ToList();
        Assert.Equal(2, entries.Count);

        // The approver approves one alone and the other in a batch; the report sums them, the export holds both.
        shell.Run("click ShiftPlanning_TimeAdmin", $"click TimeEvidence_Entry_{entries[0]}", "click TimeEvidence_Approve", "yes", "click TimeEvidence_Back",
            $"check TimeEvidence_Select_{entries[1]}", "click TimeEvidence_Batch", "yes");
        Assert.All(Held(shell, "time-entries"), e => Assert.Equal("approved", (string?)e["status"]));
        // 08:00–12:30 is 16200 seconds and 18:00–20:00 is 7200, 23400 in all, and the two do not
        // overlap. Newlines become ' / ' so the label line and the value line match as one string.
        Assert.Contains("Gesamtdienstzeit ohne Doppelzählung: 23400 Sekunden / 2 Nachweise", shell.Run("click TimeEvidence_Report").Replace("\n", " / "));
        // Create makes sure the documents folder exists. The exports already there are listed
        // first, so only the new file is picked.
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
        var before = Directory.GetFiles(documents, "Dienstzeiten_*.csv");
        shell.Run("click TimeEvidence_BackReport", "click TimeEvidence_Export", "yes");
        var csv = Directory.GetFiles(documents, "Dienstzeiten_*.csv").Except(before).Single();
        var lines = File.ReadAllLines(csv);
        // The file is deleted before the asserts, so a failing check leaves no export behind.
        File.Delete(csv);
        // Three lines: the first one, then the two entries in start order.
        Assert.Equal(3, lines.Length);
        // The first entry ends with its kind, its UTC start and end, and 16200 seconds, all
        // separated by semicolons.
        Assert.EndsWith($";standby;{Utc(Monday.AddDays(-11).AddHours(8))};{Utc(Monday.AddDays(-11).AddHours(12.5))};16200", lines[1]);
        Assert.EndsWith(";7200", lines[2]);
    }

    /// <summary>
    /// Commands mapping one external identity to a member id.
    /// </summary>
    private static string[] Mapping(string identity, string member) =>
        ["click Integration_NewMapping", $"type Integration_ExternalIdentity {identity}", $"type Integration_MemberId {member}", "click Integration_SaveMapping"];

    [Fact]
    public async Task AnIntegrationGetsMappingsAndItsCredentialIsRotated()
    {
        await using var shell = await OpenAsync();
        // Integration_Station takes the station id as typed; 1 is Nord.
        shell.Run("click ShiftPlanning_CreateCalendar", "Nord", "Plan Nord", "click ShiftPlanning_Integrations",
            "click Integration_New", "type Integration_Name Alarmierung Nord", "type Integration_Station 1", "click Integration_Save");
        // Rotieren confirms the rotation, and the page then shows the one-time credential with its
        // generation.
        var first = shell.Run("click Integration_Rotate", "Rotieren");
        Assert.Contains("Credentialgeneration 1.", first);
        var second = shell.Run("click Integration_CredentialDone", "click Integration_Rotate", "Rotieren");
        Assert.Contains("Credentialgeneration 2.", second);
        // Picks the credential's entry line from a page; the two rotations must show different
        // values.
        string Secret(string page) => page.Split('\n').Single(l => l.StartsWith("Entry Integration_OneTimeCredential"));
        Assert.NotEqual(Secret(first), Secret(second));
        var source = Held(shell, "integrations").Single();
        // Two rotations leave generation 2 with a credential stored.
        Assert.Equal((2, true), ((int)source["credential_generation"]!, (bool)source["credential_present"]!));

        var admin = (string)shell.Server.State.Admin!["mitglied_id"]!;
        // Splitting the comma list gives the two clicks that close the credential view and open
        // the mappings.
        var page = shell.Run([.. "click Integration_CredentialDone,click Integration_Mappings".Split(','), .. Mapping("ext-42", admin)]);
        Assert.Contains($"ext-42 → {admin} · aktiv", page);
        // A random member id is refused as member_not_found.
        Assert.Contains("Die Änderung wurde abgelehnt: member_not_found", shell.Run(Mapping("ext-43", Guid.NewGuid().ToString())));
        shell.Run("click Integration_ReloadMappings", "yes");
        // After the reload, EXT-42 collides with ext-42, so identities compare without case, and
        // only the first mapping is stored.
        Assert.Contains("Die Änderung wurde abgelehnt: duplicate_identity", shell.Run(Mapping("EXT-42", admin)));
        Assert.Equal([("ext-42", admin)], Held(shell, "integration-mappings").Select(m => ((string)m["external_subject_id"]!, (string)m["member_id"]!)));
    }

    [Fact]
    public async Task TheFullscreenThemeIsSavedAndApplied()
    {
        await using var shell = await OpenAsync();
        // Standard wiederherstellen resets the colours before editing, so the test starts from the
        // defaults.
        shell.Run("click ShiftPlanning_CreateCalendar", "Nord", "Plan Nord", "click ⚙", "click Standard wiederherstellen");
        // Navigation text in its own background colour fails the contrast check; nothing is saved.
        Assert.Contains("== ALERT: Kontrast", shell.Run("click Farbe#3", "#062A49", "click Speichern"));
        // OK closes the contrast alert.
        shell.Run("OK");
        // The live collection is kept, so the later Single sees what the save adds.
        var themes = shell.Server.State.Collection("api/v1/platform/settings/fullscreen-theme");
        Assert.Empty(themes);

        // White navigation text passes the contrast check, and colour 1 becomes the window
        // background.
        var page = shell.Run("click Farbe#3", "#FFFFFF", "click Farbe#1", "#D9363E", "click Speichern");
        Assert.Contains("Gespeichert und angewendet.", page);
        var theme = themes.Single();
        // The save stores the planner's view key and the chosen background as an override token.
        Assert.Equal(("fullscreen.shiftplanning", "#D9363E"), ((string)theme["viewKey"]!, (string)theme["overrideTokens"]!["WindowBackground"]!));
        Color? applied = null;
        // The resource is read by a call dispatched to the app's dispatcher between two show
        // commands, so the read has run before applied is compared.
        shell.Host.Execute("show");
        Microsoft.Maui.Controls.Application.Current!.Dispatcher.Dispatch(() => applied = (Color)Microsoft.Maui.Controls.Application.Current.Resources["FullscreenWindowBackground"]);
        shell.Host.Execute("show");
        Assert.Equal(Color.FromArgb("#D9363E"), applied);
    }

    // A change made meanwhile (another planner) makes the edit's version stale: the server refuses it, the planner
    // offers to apply the input to the current state, and the retry carries the current version.
    [Fact]
    public async Task AStaleShiftEditIsRefusedAndAppliedToTheCurrentState()
    {
        await using var shell = await OpenAsync();
        shell.Run(WithShift(shell));
        var shift = Held(shell, "occurrences").Single();
        WeekOfTheShifts(shell);
        // Opening the detail loads the shift with the version it has before the stored one is
        // raised.
        var page = shell.Run($"click ShiftPlanning_Event_{shift["occurrence_id"]}");
        // Raising the stored version under Gate makes the version the planner loaded stale.
        lock (shell.Server.State.Gate) shift["version"] = 5;
        page = shell.Run("click ShiftPlanning_Edit", "Spätdienst", "Tagdienst", "published", $"{Monday:dd.MM.yyyy} 10:00", "yes");
        Assert.Contains("== ALERT: Änderungskonflikt", page);
        // yes applies the typed input to the current state, and the retry succeeds.
        page = shell.Run("yes");
        Assert.Contains("10:00–18:00 / Spätdienst / Tagdienst", page);
        // The retry carried version 5, and the save raised it to 6.
        Assert.Equal(("Spätdienst", 6), ((string)shift["title"]!, (int)shift["version"]!));
    }

    // Job 3: Max fills the Maschinist (the Gruppenführer stays open: the gap shows); reopened, Max is refused for
    // the Maschinist again; a change made meanwhile makes the save stale, the planner reloads, keeps the draft and saves it.
    [Fact]
    public async Task MembersAreAssignedToTheShiftsRolesAgainstItsVersionAndTheGapsShow()
    {
        await using var shell = await OpenAsync();
        shell.Run(WithShift(shell));
        var roles = Held(shell, "assignment-roles").Select(r => (string?)r["assignment_role_id"]).ToList();
        var shift = Held(shell, "occurrences").Single();
        WeekOfTheShifts(shell);
        // Opens the shift's staffing planner; both visits below reuse it.
        string[] open = [$"click ShiftPlanning_Event_{shift["occurrence_id"]}", "click ShiftPlanning_EditAssignments"];
        // roles[0] is Maschinist and roles[1] Gruppenführer, the order SetUp created them in.
        var page = shell.Run([.. open, $"click Staffing_RequiredRole_{roles[0]}_1", $"click Staffing_GeneralCandidate_{Max}", "click Staffing_Save"]);
        Assert.Contains("Besetzung: 1/2 Slots · 1 offen · Teilweise besetzt", page);
        Assert.Contains("Max Muster · Maschinist · Nicht angegeben · 08:00–16:00", page);

        page = shell.Run([.. open, $"click Staffing_RequiredRole_{roles[0]}_1"]);
        // Reopened, Max is marked as already planned for this function.
        Assert.Contains($"Staffing_GeneralCandidate_{Max}: Max Muster · für diese Funktion eingeplant", page);
        // Version 7 makes the planner's loaded version stale before the Gruppenführer save.
        lock (shell.Server.State.Gate) shift["version"] = 7;
        page = shell.Run($"click Staffing_RequiredRole_{roles[1]}_1", $"click Staffing_GeneralCandidate_{Erika}", "click Staffing_Save");
        Assert.Contains("== ALERT: Schichtstand geändert", page);
        // The refused save stores nothing new; Max's assignment is still the only one.
        Assert.Single(Held(shell, "assignments"));
        // Entwurf weiter prüfen keeps the draft with Erika on the current version, so the second
        // save goes through.
        page = shell.Run("Entwurf weiter prüfen", "click Staffing_Save");
        Assert.Contains("Besetzung: 2/2 Slots · 0 offen · Vollständig besetzt", page);
        Assert.Contains("Erika Muster · Gruppenführer", page);
        Assert.Equal([(Max, roles[0]), (Erika, roles[1])], Held(shell, "assignments").Select(a => ((string)a["mitglied_id"]!, (string?)a["assignment_role_id"])));
        // The accepted save raised 7 to 8.
        Assert.Equal(8, (int)shift["version"]!);
    }

    // Job 3 on a vehicle: a function (position) from the catalog, the vehicle's functions set in the planner (a profile),
    // Max in its slot for the first half of the shift: the second half shows as the slot's gap, in the planner and after saving.
    [Fact]
    public async Task AVehicleSlotIsStaffedForPartOfTheShiftAndItsGapShows()
    {
        await using var shell = await OpenAsync();
        var vehicle = Guid.NewGuid().ToString("D");
        // An active vehicle seeded directly. The planner lists it as HLF 1 followed by its id in
        // parentheses.
        lock (shell.Server.State.Gate) shell.Server.State.Collection("fahrzeug").Add(new JsonObject { ["fahrzeug_id"] = vehicle, ["fahrzeug_kennung"] = "HLF 1", ["fahrzeug_aktiv"] = true });
        shell.Run(WithShift(shell));
        // A catalog position Maschinist, separate from the assignment role of the same name, with
        // sort order 1.
        shell.Run("click ⚙   Verwaltung", "click StaffingCatalog_CreatePosition", "type StaffingCatalog_Name Maschinist", "type StaffingCatalog_Code MA", "type StaffingCatalog_Order 1", "click StaffingCatalog_SavePosition");
        var position = (string)Held(shell, "positions").Single()["position_id"]!;
        var shift = Held(shell, "occurrences").Single();
        shell.Run("click StaffingCatalog_BackToCalendar");
        WeekOfTheShifts(shell);
        // Adds the vehicle, gives it one Maschinist function (saved as a vehicle profile), and
        // opens that slot.
        shell.Run($"click ShiftPlanning_Event_{shift["occurrence_id"]}", "click ShiftPlanning_EditAssignments", "click Fahrzeug hinzufügen", $"HLF 1 ({vehicle})", $"click Staffing_EditVehicleFunctions_{vehicle}",
            $"type Staffing_VehicleFunctionCount_{vehicle}_{position} 1", $"click Staffing_SaveVehicleFunctions_{vehicle}", $"click Staffing_Slot_{vehicle}_{position}_1");
        // Erste Hälfte limits the participation to 08:00–12:00, leaving 12:00–16:00 as the slot's
        // gap.
        var page = shell.Run($"click Teilnahme: {Monday:dd.MM.} 08:00 → {Monday:dd.MM.} 16:00 · ändern", "Erste Hälfte", $"click Qualification_Candidate_{position}_{Max}", "Zuweisen");
        Assert.Contains($"Participation_State_{vehicle}_{position}_1: Teilweise besetzt", page);
        Assert.Contains($"Lücke: {Monday:dd.MM.} 12:00 → {Monday:dd.MM.} 16:00", page);
        page = shell.Run("click Staffing_Save");
        // A partly covered slot does not count as staffed: 0 of 1.
        Assert.Contains("HLF 1: 0/1 Slots besetzt · 1 offen", page);
        Assert.Contains("Max Muster · Maschinist · HLF 1 · Nicht angegeben · 08:00–12:00", page);
        // Setting the vehicle's functions stored a profile named after the vehicle with a required
        // count of one.
        Assert.Equal(("HLF 1 – Standardbesetzung", 1), ((string)Held(shell, "vehicle-profiles").Single()["name"]!, (int)Held(shell, "vehicle-profiles").Single()["requirements"]![0]!["required_count"]!));
        // The stored gap starts at Monday 12:00 Berlin time, in UTC.
        Assert.Equal(Utc(Monday.AddHours(12)), ((DateTimeOffset)shift["vehicles"]![0]!["slots"]![0]!["gaps"]![0]!["start"]!).ToString("yyyy-MM-ddTHH:mm:sszzz"));
    }

    /// <summary>The members' function area (role Mitglied) holds the Schichtplan tile.</summary>
    private static void MembersReachThePlanner(Shell shell)
    {
        // One function-area entry for the role Mitglied that points at the planner view, with
        // permission, licence and effective all set.
        lock (shell.Server.State.Gate)
            shell.Server.State.Collection("api/v1/access/function-area/roles").Add(new JsonObject
            {
                ["roleId"] = "Mitglied", ["functionAreaRevision"] = 1, ["items"] = new JsonArray(new JsonObject
                {
                    ["navigationId"] = "firedb.view.admin.shiftplanning", ["targetId"] = "firedb.view.admin.shiftplanning", ["displayName"] = "Schichtplan", ["category"] = "Admin",
                    ["iconKey"] = "", ["sortOrder"] = 1, ["hasPermission"] = true, ["isLicensed"] = true, ["effective"] = true,
                }),
            });
    }

    /// <summary>From the exchange window: closed, logged out, and logged in as another user.</summary>
    private static string[] As(string user, string password = "pw") => ["click ShiftExchange_Close", "back", "click Btn_Login", "Ja", .. Shell.Login(user, password)];

    /// <summary>
    /// HLF 1 and the catalog's course Maschinist, which Max holds in his member records (Erika does not); the shift, and the
    /// function Maschinist requiring the course (set in the staffing catalog); back on the shifts' week.
    /// </summary>
    private static (string Vehicle, string Position) WithQualifiedPosition(Shell shell)
    {
        var vehicle = Guid.NewGuid().ToString("D");
        lock (shell.Server.State.Gate)
        {
            shell.Server.State.Collection("fahrzeug").Add(new JsonObject { ["fahrzeug_id"] = vehicle, ["fahrzeug_kennung"] = "HLF 1", ["fahrzeug_aktiv"] = true });
            // The qualification goes through the server's Create path, so it gets an id for the
            // requirement saved later to refer to.
            Collections.Create(shell.Server.State, Collections.Info("mitglied-quavivel/catalog/qualifications"), new JsonObject { ["code"] = "MA", ["display_name"] = "Maschinist", ["is_active"] = true });
            // Max's records list a course whose AUSBILDG matches the catalog's display name
            // Maschinist; Erika gets no records.
            shell.Server.State.FindUserById(Max)!["records"] = new JsonObject { ["Ausbildungen / Lehrgänge"] = new JsonArray(new JsonObject { ["section_key"] = "Ausbildungen / Lehrgänge", ["data_json"] = new JsonObject { ["AUSBILDG"] = "Maschinist" } }) };
        }
        shell.Run(WithShift(shell));
        // After the position, a qualification group is added and saved, and the view returns to
        // the calendar.
        shell.Run("click ⚙   Verwaltung", "click StaffingCatalog_CreatePosition", "type StaffingCatalog_Name Maschinist", "type StaffingCatalog_Code MA", "type StaffingCatalog_Order 1", "click StaffingCatalog_SavePosition",
            "click StaffingCatalog_Qualifications", "click Qualification_AddGroup", "click Qualification_Save", "click StaffingCatalog_BackToCalendar");
        WeekOfTheShifts(shell);
        return (vehicle, (string)Held(shell, "positions").Single()["position_id"]!);
    }

    /// <summary>The shift's staffing planner with HLF 1 and the given number of Maschinist slots; the members in the slots one by one.</summary>
    private static string[] Slots(Shell shell, (string Vehicle, string Position) at, params string[] members) =>
        [$"click ShiftPlanning_Event_{Held(shell, "occurrences").Single()["occurrence_id"]}", "click ShiftPlanning_EditAssignments", "click Fahrzeug hinzufügen", $"HLF 1 ({at.Vehicle})", $"click Staffing_EditVehicleFunctions_{at.Vehicle}",
         $"type Staffing_VehicleFunctionCount_{at.Vehicle}_{at.Position} {members.Length}", $"click Staffing_SaveVehicleFunctions_{at.Vehicle}",
         .. members.SelectMany((m, i) => new[] { $"click Staffing_Slot_{at.Vehicle}_{at.Position}_{i + 1}", $"click Qualification_Candidate_{at.Position}_{m}", "Zuweisen" })];

    // Job 3 with a position's qualification requirement: Max holds the course the Maschinist function requires, Erika
    // does not: the staffed slots' assessments show it.
    [Fact]
    public async Task APositionsQualificationRequirementIsCheckedAgainstTheMembersRecords()
    {
        await using var shell = await OpenAsync();
        var at = WithQualifiedPosition(shell);
        // The saved requirement refers to the id of the catalog qualification.
        Assert.Equal((string?)shell.Server.State.Collection("mitglied-quavivel/catalog/qualifications").Single()["id"], (string?)Held(shell, "qualification-requirements").Single()["requirements"]![0]!["qualification_id"]);
        // Two slots, Max in the first and Erika in the second.
        var page = shell.Run(Slots(shell, at, Max, Erika));
        Assert.Contains($"Participation_Assessment_{Max}: Allgemeine Qualifikation bestätigt", page);
        Assert.Contains($"Participation_Assessment_{Erika}: Nachweise für die gesamte Schicht nicht vollständig belegt", page);
    }

    // The rule a replacement rests on: Erika, lacking the qualification Max's position requires, sees the warning and
    // can accept his offer only with the confirmation checked.
    [Fact]
    public async Task TakingOverAPositionWithoutItsQualificationNeedsTheWarningConfirmed()
    {
        await using var shell = await OpenAsync();
        MembersReachThePlanner(shell);
        // Staffs one slot with Max and saves, in a single run after the qualified position is set
        // up.
        shell.Run([.. Slots(shell, WithQualifiedPosition(shell), Max), "click Staffing_Save"]);
        var (shift, assignment) = ((string)Held(shell, "occurrences").Single()["occurrence_id"]!, (string)Held(shell, "assignments").Single()["assignment_id"]!);
        shell.Run([.. As("max"), "click BtnFunktionsbereich", "click Schichtplan", "click ShiftPlanning_Mine"]);
        WeekOfTheShifts(shell);
        // Max offers his assignment as a replacement from his own shift, and Absenden sends it.
        shell.Run($"click ShiftPlanning_Event_{shift}", "click ShiftPlanning_OpenOwnShift", $"click ShiftOwn_SelectReplacement_{assignment}", "click ShiftExchange_Create", "Absenden");
        var request = Held(shell, "exchanges").Single();
        var page = shell.Run([.. As("erika"), "click BtnFunktionsbereich", "click Schichtplan", "click ShiftPlanning_Exchanges", "click ShiftExchange_Box_open", $"click ShiftExchange_Request_{request["request_id"]}"]);
        Assert.Contains("Qualifikation oder Fahrzeugeinweisung ist nicht vollständig nachgewiesen. Die Übernahme bewusst bestätigen.", page);
        // Accepting without the confirmation is refused, and the request stays open.
        Assert.Contains("Bitte die unvollständigen Nachweise bewusst bestätigen.", shell.Run("click ShiftExchange_Accept"));
        Assert.Equal("open", (string?)request["status"]);
        // With the warning checked, the acceptance goes through and waits for the planner's
        // approval.
        shell.Run("check ShiftExchange_Warnings", "click ShiftExchange_Accept");
        Assert.Equal(("awaiting_approval", Erika), ((string)request["status"]!, (string)request["accepted_member_id"]!));
    }

    // Jobs 4 and 9: Max, staffed on the shift, finds it in his own plan, opens it as his own shift and offers it (a reversed period is refused first);
    // Erika finds it among the open replacements and accepts; the planner's approval box counts it, and approving
    // passes the assignment to Erika.
    [Fact]
    public async Task AMemberOffersHisShiftAnotherAcceptsAndThePlannerApproves()
    {
        await using var shell = await OpenAsync();
        MembersReachThePlanner(shell);
        shell.Run(WithShift(shell));
        var roles = Held(shell, "assignment-roles").Select(r => (string?)r["assignment_role_id"]).ToList();
        var shift = (string)Held(shell, "occurrences").Single()["occurrence_id"]!;
        WeekOfTheShifts(shell);
        shell.Run($"click ShiftPlanning_Event_{shift}", "click ShiftPlanning_EditAssignments", $"click Staffing_RequiredRole_{roles[0]}_1", $"click Staffing_GeneralCandidate_{Max}", "click Staffing_Save");
        var assignment = (string)Held(shell, "assignments").Single()["assignment_id"]!;

        shell.Run([.. As("max"), "click BtnFunktionsbereich", "click Schichtplan", "click ShiftPlanning_Mine"]);
        Assert.Contains($"ShiftPlanning_Event_{shift}: 08:00–16:00 / Frühdienst / Tagdienst", WeekOfTheShifts(shell));
        Assert.Contains("Plan Nord · Tagdienst · Status: published", shell.Run($"click ShiftPlanning_Event_{shift}", "click ShiftPlanning_OpenOwnShift"));
        // An end of 06:00 lies before the 08:00 start, so the period is negative and no request is
        // stored.
        var page = shell.Run($"click ShiftOwn_SelectReplacement_{assignment}", "type ShiftExchange_EndTime 06:00", "click ShiftExchange_Create");
        Assert.Contains("Der Vertretungszeitraum muss positiv sein.", page);
        Assert.Empty(Held(shell, "exchanges"));
        // 15:00 makes the period positive, and Absenden sends the request.
        page = shell.Run("type ShiftExchange_EndTime 15:00", "click ShiftExchange_Create", "Absenden", "click ShiftExchange_Back");
        var request = Held(shell, "exchanges").Single();
        Assert.Contains($"ShiftExchange_Request_{request["request_id"]}: Vertretung · Offen", page);

        page = shell.Run([.. As("erika"), "click BtnFunktionsbereich", "click Schichtplan", "click ShiftPlanning_Exchanges", "click ShiftExchange_Box_open"]);
        Assert.Contains($"ShiftExchange_Request_{request["request_id"]}: Vertretung · Offen", page);
        shell.Run($"click ShiftExchange_Request_{request["request_id"]}", "click ShiftExchange_Accept");
        Assert.Equal(("awaiting_approval", Erika), ((string)request["status"]!, (string)request["accepted_member_id"]!));

        // The admin's planner counts one request awaiting approval.
        Assert.Contains("Anfragen · Freigaben 1", shell.Run([.. As(Shell.AdminUser, Shell.AdminPassword), "click BtnAdmin", "click Schichtplan"]));
        shell.Run("click ShiftPlanning_Exchanges", "click ShiftExchange_Box_approval", $"click ShiftExchange_Request_{request["request_id"]}", "click ShiftExchange_Approve");
        // Approving completes the request and moves the single assignment to Erika.
        Assert.Equal(("completed", Erika), ((string)request["status"]!, (string)Held(shell, "assignments").Single()["mitglied_id"]!));
        page = shell.Run("click ShiftExchange_Close", $"click ShiftPlanning_Event_{shift}");
        Assert.Contains("Anfragen · Freigaben 0", page);
        Assert.Contains("Anfragen: completed: 1", page);
        Assert.Contains("Erika Muster · Maschinist", page);
    }

    // Job 4, a swap: Max (early shift) asks from his shift's detail to swap with Erika's assignment on the late shift (sending
    // without a target is refused first); Erika accepts it from her incoming box, the planner approves: both assignments are exchanged.
    [Fact]
    public async Task AMemberSwapsHisShiftWithAnothersAndThePlannerApproves()
    {
        await using var shell = await OpenAsync();
        MembersReachThePlanner(shell);
        // A second single shift at 16:00, after the early one; both use Tagdienst.
        shell.Run([.. WithShift(shell), "click ShiftPlanning_Add", "Einzelschicht", "Spätdienst", "Tagdienst", "published", $"{Monday:dd.MM.yyyy} 16:00", "yes"]);
        var role = (string?)Held(shell, "assignment-roles")[0]["assignment_role_id"];
        var shifts = Held(shell, "occurrences").Select(o => (string)o["occurrence_id"]!).ToList();
        WeekOfTheShifts(shell);
        // The first role's slot on each shift: Max on the early shift, Erika on the late one.
        foreach (var (shift, member) in new[] { (shifts[0], Max), (shifts[1], Erika) })
            shell.Run($"click ShiftPlanning_Event_{shift}", "click ShiftPlanning_EditAssignments", $"click Staffing_RequiredRole_{role}_1", $"click Staffing_GeneralCandidate_{member}", "click Staffing_Save");
        // Assignments in creation order: early is Max's and late is Erika's.
        var (early, late) = (Held(shell, "assignments")[0], Held(shell, "assignments")[1]);

        shell.Run([.. As("max"), "click BtnFunktionsbereich", "click Schichtplan", "click ShiftPlanning_Mine"]);
        WeekOfTheShifts(shell);
        var page = shell.Run($"click ShiftPlanning_Event_{shifts[0]}", $"click ShiftPlanning_Swap_{early["assignment_id"]}", "click ShiftExchange_Create");
        // Create without a picked target is refused, and no request is stored.
        Assert.Contains("Bitte ein Zielassignment auswählen.", page);
        Assert.Empty(Held(shell, "exchanges"));
        // The target's label shows the late shift's eight-hour span, from Monday 16:00 Berlin time
        // in UTC, with its offset.
        DateTimeOffset from = DateTimeOffset.Parse(Utc(Monday.AddHours(16))), to = from.AddHours(8);
        page = shell.Run("click ShiftExchange_Targets", $"pick ShiftExchange_Target Erika Muster · {from:dd.MM.yyyy HH:mm zzz} – {to:dd.MM.yyyy HH:mm zzz}", "click ShiftExchange_Create", "Absenden", "click ShiftExchange_Back");
        var request = Held(shell, "exchanges").Single();
        Assert.Contains($"ShiftExchange_Request_{request["request_id"]}: Tausch · Offen", page);

        page = shell.Run([.. As("erika"), "click BtnFunktionsbereich", "click Schichtplan", "click ShiftPlanning_Exchanges", "click ShiftExchange_Box_incoming"]);
        Assert.Contains($"ShiftExchange_Request_{request["request_id"]}: Tausch · Offen", page);
        page = shell.Run($"click ShiftExchange_Request_{request["request_id"]}");
        // Only the text after Nachher is searched; there the late shift already shows Max.
        Assert.Contains("Spätdienst · Max Muster", page[page.IndexOf("Nachher")..]);
        shell.Run("click ShiftExchange_Accept");
        shell.Run([.. As(Shell.AdminUser, Shell.AdminPassword), "click BtnAdmin", "click Schichtplan", "click ShiftPlanning_Exchanges", "click ShiftExchange_Box_approval", $"click ShiftExchange_Request_{request["request_id"]}", "click ShiftExchange_Approve"]);
        // Approval exchanges the members of the two stored assignments.
        Assert.Equal(("completed", Erika, Max), ((string)request["status"]!, (string)early["mitglied_id"]!, (string)late["mitglied_id"]!));
        Assert.Contains("Erika Muster · Maschinist", shell.Run("click ShiftExchange_Close", $"click ShiftPlanning_Event_{shifts[0]}"));
    }

    // A slot's coverage (the planner's gaps): adjacent windows cover the shift, overlapping ones are overstaffed
    // (the gap before them still listed), a window outside the shift is invalid.
    [Theory]
    [InlineData("8-12,12-16", "complete", "")]
    [InlineData("9-12,11-16", "overstaffed", "8-9")]
    [InlineData("8-17", "invalid", "")]
    public void ASlotsCoverageFindsItsGapsAndOverlaps(string windows, string state, string gaps)
    {
        // Turns a span such as 9-12 into a segment from Monday 09:00 to 12:00; the shift itself
        // runs from 08:00 to 16:00.
        FireDB.Shared.ShiftPlanning.ShiftTimeSegment At(string span) => new(Monday.AddHours(int.Parse(span.Split('-')[0])), Monday.AddHours(int.Parse(span.Split('-')[1])));
        var coverage = FireDB.Shared.ShiftPlanning.ShiftParticipation.Coverage(windows.Split(',').Select(At), Monday.AddHours(8), Monday.AddHours(16));
        // For 9-12,11-16, the hour 08:00–09:00 is uncovered and 11:00–12:00 is covered twice, so
        // the state is overstaffed and 8-9 the only gap. For 8-17, the window runs past 16:00 and
        // is invalid, with no gaps.
        Assert.Equal(state, coverage.State);
        Assert.Equal(gaps.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(At), coverage.Gaps);
    }

    [Fact]
    public async Task ARoleThatAShiftTypeRequiresIsNotDeleted()
    {
        await using var shell = await OpenAsync();
        shell.Run(WithShift(shell));
        // Maschinist is required by the Tagdienst type from WithShift, so the deletion confirmed
        // with Löschen is refused.
        var page = shell.Run("click ♟   Besetzungsrollen", "click Maschinist", "click ShiftRoles_Delete", "Löschen");
        Assert.Contains("Die Rolle wird noch als Mindestfunktion verwendet.", page);
        Assert.Equal(2, Held(shell, "assignment-roles").Count);
    }
}
