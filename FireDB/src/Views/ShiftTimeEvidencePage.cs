/*
 * A MAUI page for viewing and handling shift time-evidence entries through an API client: list,
 * filter, edit, submit, approve, report and export. Each screen replaces the page content with a
 * layout built by Form(), and its buttons come from Action, so every click runs through Run. Run
 * lets only one action run at a time, disables the layout while it runs, and turns API errors into
 * messages or a forced close. The filter window (start, end, status, kind, member, offset) is
 * shared by List, Report, Export and Plan. Cancelling the lifetime token on close, on disappearing
 * or on an access change stops further screens and requests.
 */
using FireDB.Services;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.ShiftPlanning;
using Microsoft.Maui.Dispatching;

namespace FireDB.Views;

public sealed class ShiftTimeEvidencePage : ContentPage
{
    private readonly IShiftPlanningApiClient api;
    private readonly IAccessContextService access;
    /// <summary>
    /// Chooses between the member's own entries and the staff view; it is passed to every API call
    /// and selects the permission strings below.
    /// </summary>
    private readonly bool own;
    private readonly TimeZoneInfo zone;
    private readonly CancellationTokenSource lifetime = new();
    private readonly Label message = new(), connectionState = new() { AutomationId = "TimeEvidence_Connection" };
    /// <summary>
    /// Entry id mapped to the version seen when the list was loaded, for the batch approval; it is
    /// cleared on every List.
    /// </summary>
    private readonly Dictionary<Guid, int> selected = [];
    /// <summary>
    /// Weak references let buttons from discarded screens be collected; dead ones are pruned each
    /// time a write button is added.
    /// </summary>
    private readonly List<WeakReference<Button>> writeButtons = [];
    /// <summary>
    /// The filter window, with end exclusive; the list, report, export and own-shift plan lookups
    /// all use it.
    /// </summary>
    private DateTimeOffset start, end;
    /// <summary>
    /// Paging offset into the list, moved in steps of 25.
    /// </summary>
    private int offset;
    private string? status, kind;
    private Guid? member;
    /// <summary>
    /// busy is set while Run executes, closing once Close or OnDisappearing begins, dirty while the
    /// edit form has unsaved input, and started once the first load has run.
    /// </summary>
    private bool busy, closing, dirty, started;
    /// <summary>
    /// In own mode even reading needs the own-manage permission; Run refuses every action when this
    /// is false.
    /// </summary>
    bool Allowed => access.CanAccess(own ? "firedb.shiftplanning.time.own.manage" : "firedb.shiftplanning.time.read");
    bool Writable => access.CanAccess(own ? "firedb.shiftplanning.time.own.manage" : "firedb.shiftplanning.time.manage");
    bool CanApprove => !own && access.CanAccess("firedb.shiftplanning.time.approve");
    public event EventHandler? Closed;

    public ShiftTimeEvidencePage(IShiftPlanningApiClient api, IAccessContextService access,
        bool own, string timeZone, Guid? targetId = null)
    {
        this.api = api; this.access = access; this.own = own;
        zone = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
        // The window ends at local midnight starting tomorrow. For example, if it is 14 March
        // 10:00 in the zone, end is 15 March 00:00 local.
        end = ShiftParticipation.ResolveLocal(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).Date.AddDays(1), zone.Id);
        // start is 31 × 24 hours before end, keeping end's offset. The staff view starts filtered
        // to submitted entries awaiting approval.
        start = end.AddDays(-31); status = own ? null : "submitted";
        Title = own ? "Meine Dienstzeiten" : "Dienstzeiten freigeben";
        SetDynamicResource(BackgroundColorProperty, "FullscreenWindowBackground");
        // Until the first load finishes, only the shared controls and a retry button are shown.
        var view = Form(); view.Add(Action("Erneut laden", "Retry", List));
        Show(view);
        access.Changed += AccessChanged;
        ShiftRefreshSession.Invalidated += RefreshInvalidated;
        ShiftRefreshSession.FreshnessChanged += FreshnessChanged;
        // Loaded can fire again when the page is re-shown, so started limits the initial load to
        // once. A targetId opens that entry's detail instead of the list.
        Loaded += async (_, _) =>
        {
            if (started) return;
            started = true;
            await Run(targetId is { } id ? new Func<Task>(() => Detail(id)) : List);
        };
    }

    /// <summary>
    /// Only disables write buttons; they are enabled again by Enable or by being rebuilt, after
    /// which this runs again.
    /// </summary>
    void ApplyWriteGate()
    {
        foreach (var reference in writeButtons)
            if (reference.TryGetTarget(out var button) && !ShiftRefreshSession.Writable) button.IsEnabled = false;
        connectionState.Text = ShiftRefreshSession.Writable ? ""
            : "Verbindung / Rechte noch nicht revalidiert. Schreiben gesperrt; Entwurf bleibt erhalten.";
    }

    /// <summary>
    /// The freshness event may arrive off the UI thread, so the update is marshalled to the main
    /// thread and skipped once closing.
    /// </summary>
    void FreshnessChanged() => MainThread.BeginInvokeOnMainThread(() =>
    {
        if (closing) return;
        Enable(Allowed && !busy);
        ApplyWriteGate();
    });

    /// <summary>
    /// Ids in this set, plus the per-assignment "Plan_" ids, mark write operations. Such buttons
    /// are registered for the write gate and start disabled unless the session is writable.
    /// </summary>
    Button Action(string text, string id, Func<Task> action)
    {
        var button = new Button { Text = text, AutomationId = "TimeEvidence_" + id, MinimumHeightRequest = 40 };
        if (id is "Export" or "Submit" or "Reject" or "Batch" or "Withdraw" or "Approve" or "Save" or "ImportPlan"
            || id.StartsWith("Plan_"))
        {
            writeButtons.RemoveAll(x => !x.TryGetTarget(out _));
            writeButtons.Add(new WeakReference<Button>(button));
            button.IsEnabled = ShiftRefreshSession.Writable;
        }
        SemanticProperties.SetDescription(button, text);
        // Every click goes through Run, so a button clicked while another action runs does
        // nothing.
        button.Clicked += async (_, _) => await Run(action);
        return button;
    }

    VerticalStackLayout Form()
    {
        var layout = new VerticalStackLayout { Padding = 20, Spacing = 10 };
        (connectionState.Parent as Layout)?.Remove(connectionState); (message.Parent as Layout)?.Remove(message);
        layout.Add(connectionState);
        layout.Add(Action("Verbindung erneut prüfen", "RefreshConnection",
            () => { ShiftRefreshSession.Changed(); return Task.CompletedTask; }));
        ApplyWriteGate();
        // The close button bypasses Run and is skipped by Enable, so it stays usable while an
        // action is busy.
        var close = new Button { Text = "Schließen", AutomationId = "TimeEvidence_Close" };
        close.Clicked += async (_, _) => await Close();
        layout.Add(close); message.Text = ""; layout.Add(message);
        return layout;
    }
    /// <summary>
    /// After the lifetime is cancelled this throws OperationCanceledException, which Run swallows,
    /// so no screen appears after closing.
    /// </summary>
    void Show(VerticalStackLayout form)
    {
        lifetime.Token.ThrowIfCancellationRequested();
        Content = new ScrollView { Content = form };
    }
    DateTimeOffset Local(DateTimeOffset value) => TimeZoneInfo.ConvertTime(value, zone);
    string Range(DateTimeOffset a, DateTimeOffset b) => $"{Local(a):dd.MM.yyyy HH:mm}–{Local(b):dd.MM.yyyy HH:mm}";
    /// <summary>
    /// Only walks the direct children of the current top-level layout. The locked kind picker stays
    /// disabled, and the write gate is applied again afterwards.
    /// </summary>
    void Enable(bool value)
    {
        if (Content is ScrollView { Content: VerticalStackLayout layout })
            foreach (var view in layout.Children.OfType<VisualElement>())
                if (view.AutomationId != "TimeEvidence_Close") view.IsEnabled = value && view.AutomationId != "TimeEvidence_KindLocked";
        ApplyWriteGate();
    }
    async Task Run(Func<Task> action)
    {
        // Returns silently if another action is running, the page is closing, or access is gone.
        if (busy || closing || !Allowed || lifetime.IsCancellationRequested) return;
        busy = true; Enable(false);
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (ShiftPlanningApiException ex) when (ex.StatusCode is System.Net.HttpStatusCode.Unauthorized or
            System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound)
        { dirty = false; await Close(true); return; }
        catch (ShiftPlanningApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Conflict)
        { message.Text = "Stand oder Zeitraum geändert. Ihr Entwurf bleibt erhalten. Zum Verwerfen und Neuladen die Liste wählen."; }
        catch (ShiftPlanningApiException ex) { message.Text = "Die Aktion wurde abgelehnt: " + ex.ReasonCode; }
        catch (ArgumentException argument) { message.Text = argument.Message; }
        catch (Exception) { message.Text = "Verbindung fehlgeschlagen. Bitte erneut versuchen."; }
        finally
        {
            // Controls are re-enabled only while the page is still open and access is still
            // allowed.
            busy = false;
            if (!closing) Enable(Allowed);
        }
    }
    async Task Reload(Func<Task> action)
    {
        // The user is asked to confirm only when there are unsaved edits; declining leaves the
        // form untouched.
        if (dirty && !await DisplayAlert("Entwurf verwerfen?", "Den aktuellen Stand laden und ungespeicherte Eingaben verwerfen?", "Neuladen", "Zurück")) return;
        lifetime.Token.ThrowIfCancellationRequested();
        dirty = false; await action();
    }
    async Task List()
    {
        // Fetches one page at the current offset with all filters; the checkboxes are rebuilt
        // below, so the old selection is dropped.
        var page = await api.GetTimeEntriesAsync(own, start, end, offset, status, kind, member, lifetime.Token);
        selected.Clear();
        var layout = Form();
        layout.Add(new Label { Text = $"{Range(start, end)} · {zone.Id}\n{page.Total} Nachweise · keine Abrechnung oder Rundung" });
        layout.Add(Action("Filter / Zeitraum", "Filters", Filters));
        layout.Add(Action("Freigegebene Zeiten auswerten", "Report", Report));
        // Creating entries and taking over plan times are offered only with write permission.
        if (Writable)
        {
            layout.Add(Action("Dienstzeit erfassen", "New", () => Edit(null)));
            layout.Add(Action("Planzeit übernehmen", "FromPlan", Plan));
        }
        if (!own && access.CanAccess("firedb.shiftplanning.time.export"))
            layout.Add(Action("Freigegebene Zeiten als CSV", "Export", Export));
        if (CanApprove)
            layout.Add(Action("Ausgewählte freigeben", "Batch", async () =>
            {
                // With an empty selection this throws, so nothing is sent until at least one entry
                // is ticked.
                if (selected.Count == 0) throw new ArgumentException("Bitte Einträge ausdrücklich auswählen.");
                if (!await DisplayAlert("Sammelfreigabe", $"{selected.Count} ausgewählte Nachweise atomar freigeben? Bei einem Konflikt wird keiner geändert.", "Freigeben", "Zurück")) return;
                lifetime.Token.ThrowIfCancellationRequested();
                // Sends each selected id with the version captured at list time, then reloads the
                // list.
                await api.ApproveTimesAsync(new ShiftTimeBatch([.. selected.Select(x => new ShiftTimeSelection(x.Key, x.Value))]), lifetime.Token); await List();
            }));
        foreach (var row in page.Items)
        {
            layout.Add(Action($"{ShiftTimeText.Status(row.Status)} · {ShiftTimeText.Kind(row.Kind)}\n{Range(row.ActualStartUtc, row.ActualEndUtc)} · Mitglied {row.MemberId}", "Entry_" + row.EntryId, () => Detail(row.EntryId)));
            // Only submitted entries can be ticked, and only by approvers; unticking removes the
            // entry from the selection.
            if (CanApprove && row.Status == "submitted")
            {
                var check = new CheckBox { AutomationId = "TimeEvidence_Select_" + row.EntryId };
                SemanticProperties.SetDescription(check, "Diesen Nachweis für die Sammelfreigabe auswählen");
                check.CheckedChanged += (_, e) => { if (e.Value) selected[row.EntryId] = row.Version; else selected.Remove(row.EntryId); };
                layout.Add(check);
            }
        }
        // Pages move by 25. For example, with Total 60 at offset 50, Previous goes to 25 and Next
        // is hidden because 75 is not below 60.
        if (offset > 0) layout.Add(Action("Vorherige", "Previous", async () => { offset = Math.Max(0, offset - 25); await List(); }));
        if (offset + 25 < page.Total) layout.Add(Action("Weitere", "Next", async () => { offset += 25; await List(); }));
        Show(layout);
    }
    Task Filters()
    {
        var layout = Form();
        var first = new DatePicker { Date = Local(start).Date };
        var last = new DatePicker { Date = Local(end).Date };
        var states = new[] { "Alle", "draft", "submitted", "approved", "rejected", "withdrawn" };
        var types = new[] { "Alle", "standby", "incident" };
        // IndexOf returns -1 for a null filter, and Math.Max maps that to "Alle".
        var state = new Picker { Title = "Status", ItemsSource = states, SelectedIndex = Math.Max(0, Array.IndexOf(states, status)) };
        var type = new Picker { Title = "Zeitart", ItemsSource = types, SelectedIndex = Math.Max(0, Array.IndexOf(types, kind)) };
        var person = new Entry { Placeholder = "Mitglied-ID (optional)", Text = member?.ToString() };
        Mark(first, "FilterStart", "Zeitraum Beginn einschließlich");
        Mark(last, "FilterEnd", "Zeitraum Ende ausschließlich");
        Mark(state, "FilterStatus", "Statusfilter");
        Mark(type, "FilterKind", "Zeitartfilter");
        Mark(person, "FilterMember", "Mitgliedsfilter");
        layout.Add(new Label { Text = "Zeitraum maximal 366 Tage; Ende ausschließlich." }); layout.Add(first); layout.Add(last); layout.Add(state); layout.Add(type);
        // The member filter is offered only in the staff view; own mode always sends the member as
        // null.
        if (!own) layout.Add(person);
        layout.Add(Action("Anwenden", "ApplyFilters", async () =>
        {
            // Both pickers are read as local midnights in the page's zone. For example, picking 1
            // Jan to 1 Jan gives b equal to a, which is rejected.
            var a = ShiftParticipation.ResolveLocal(first.Date.Value, zone.Id);
            var b = ShiftParticipation.ResolveLocal(last.Date.Value, zone.Id);
            if (b <= a || b - a > TimeSpan.FromDays(366)) throw new ArgumentException("Gültigen Zeitraum bis 366 Tage wählen.");
            Guid? personId = null;
            // Blank text clears the member filter, and invalid text throws before any filter field
            // changes.
            if (!own && !string.IsNullOrWhiteSpace(person.Text) && !Guid.TryParse(person.Text, out var parsed))
                throw new ArgumentException("Mitglied-ID ist ungültig.");
            else if (!own && Guid.TryParse(person.Text, out parsed)) personId = parsed;
            // The filters are committed only after every check passes, and paging restarts at the
            // first page.
            start = a; end = b;
            status = state.SelectedIndex > 0 ? states[state.SelectedIndex] : null;
            kind = type.SelectedIndex > 0 ? types[type.SelectedIndex] : null;
            member = personId; offset = 0; await List();
        }));
        layout.Add(Action("Zurück", "CancelFilters", List));
        Show(layout); return Task.CompletedTask;
    }
    /// <summary>
    /// Gives the control a prefixed automation id and a screen-reader description.
    /// </summary>
    static void Mark(Microsoft.Maui.Controls.BindableObject view, string id, string description)
    {
        if (view is Element element) element.AutomationId = "TimeEvidence_" + id;
        SemanticProperties.SetDescription(view, description);
    }
    async Task Detail(Guid id)
    {
        var row = await api.GetTimeEntryAsync(own, id, lifetime.Token);
        var layout = Form();
        // Origin "service" is shown as recorded by staff; any other value is shown as recorded by
        // the member.
        layout.Add(new Label { Text = $"{ShiftTimeText.Status(row.Status)} · Revision {row.CurrentRevision}\n{ShiftTimeText.Kind(row.Kind)} · {Range(row.ActualStartUtc, row.ActualEndUtc)} · {zone.Id} (Erfassung: {row.TimeZone})\nHerkunft: {(row.Origin == "service" ? "Dienstlich erfasst" : "Mitgliedserfassung")}\n{row.Note}" });
        var deviation = row.Deviation;
        // Plan times appear only when a planned start exists, and missing deviation values show as
        // a dash.
        layout.Add(new Label { Text = $"Plan: {(deviation.PlannedStartUtc is { } ps ? Range(ps, deviation.PlannedEndUtc.Value) : "ohne Planbezug")}\nPlan {deviation.PlannedSeconds?.ToString() ?? "–"} s · Ist {deviation.ActualSeconds} s\nBeginnabweichung {deviation.StartDeltaSeconds?.ToString() ?? "–"} s · Endabweichung {deviation.EndDeltaSeconds?.ToString() ?? "–"} s\nFehlende Zeit {deviation.MissingSeconds?.ToString() ?? "–"} s · Zusätzliche Zeit {deviation.AdditionalSeconds?.ToString() ?? "–"} s" });
        if (row.CurrentPlanChanged) layout.Add(new Label { Text = "Der aktuelle Schichtplan hat sich geändert. Der gespeicherte Plansnapshot bleibt erhalten." });
        if (row.Approved is not null) layout.Add(new Label { Text = $"Für offizielle Auswertungen gilt Revision {row.ApprovedRevision}: {Range(row.Approved.ActualStartUtc, row.Approved.ActualEndUtc)}. Eine Korrektur wird erst nach erneuter Freigabe maßgeblich." });
        // Editing is not offered while an entry is submitted. Once an approved revision exists,
        // the button proposes a correction instead.
        if (Writable && row.Status is "draft" or "approved" or "rejected" or "withdrawn")
            layout.Add(Action(row.ApprovedRevision is null ? "Zeit bearbeiten" : "Korrektur vorschlagen", "Edit", () => Edit(row)));
        if (Writable && row.Status == "draft") layout.Add(Action("Einreichen", "Submit", () => Act(row, "submit")));
        if (Writable && row.Status is "draft" or "submitted") layout.Add(Action("Zurückziehen", "Withdraw", () => Act(row, "withdraw")));
        // Approve and reject appear only for approvers and only on submitted entries.
        if (CanApprove && row.Status == "submitted")
        {
            layout.Add(Action("Freigeben", "Approve", () => Act(row, "approve")));
            layout.Add(Action("Ablehnen", "Reject", () => Act(row, "reject")));
        }
        layout.Add(Action("Revisionshistorie / Entscheidungen", "History", () => History(id)));
        layout.Add(Action("Liste", "Back", List)); Show(layout);
    }
    async Task Act(ShiftTimeEntry row, string action)
    {
        var note = "";
        // A reject needs a non-blank note of at most 240 characters. Cancelling the prompt returns
        // null and aborts; every other action asks for confirmation.
        if (action == "reject")
        {
            var value = await DisplayPromptAsync("Ablehnung", "Neutralen Korrekturhinweis eingeben; keine medizinischen Angaben.", "Ablehnen", "Zurück", maxLength: 240);
            if (value is null) return;
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Ein neutraler Hinweis ist erforderlich.");
            note = value;
        }
        else if (!await DisplayAlert("Dienstzeit", action == "approve"
            ? "Diese Revision als maßgeblichen Dienstzeitnachweis freigeben?" : "Ausgewählte Aktion ausführen?", "Bestätigen", "Zurück"))
            return;
        lifetime.Token.ThrowIfCancellationRequested();
        // The entry's version is sent with the action, so a stale version ends in Run's conflict
        // message. On success the detail is reloaded.
        await api.ActOnTimeAsync(own, row.EntryId, new(action, note), row.Version, lifetime.Token); await Detail(row.EntryId);
    }
    Task Edit(ShiftTimeEntry? row)
    {
        // A new entry gets its id on the client and defaults to the last hour; the local start and
        // end here hide the filter fields.
        var layout = Form(); var id = row?.EntryId ?? Guid.NewGuid();
        var start = Local(row?.ActualStartUtc ?? DateTimeOffset.UtcNow.AddHours(-1));
        var end = Local(row?.ActualEndUtc ?? DateTimeOffset.UtcNow);
        var date1 = new DatePicker { Date = start.Date };
        var time1 = new TimePicker { Time = start.TimeOfDay };
        var date2 = new DatePicker { Date = end.Date };
        var time2 = new TimePicker { Time = end.TimeOfDay };
        // The kind can be chosen only for a new entry. The locked picker is marked KindLocked, so
        // Enable never turns it back on.
        var type = new Picker { Title = "Zeitart", ItemsSource = new[] { "Schicht-/Bereitschaftszeit", "Einsatzzeit" }, SelectedIndex = row?.Kind == "incident" ? 1 : 0, IsEnabled = row is null };
        var person = new Entry { Placeholder = "Mitglied-ID", Text = row?.MemberId.ToString() };
        // The correction note always starts empty; it is not filled from the stored note.
        var note = new Entry { Placeholder = "Neutraler Korrekturvermerk (optional)", MaxLength = 240, Text = "" };
        Mark(date1, "StartDate", "Lokaler Beginn Datum");
        Mark(time1, "StartTime", "Lokaler Beginn Uhrzeit");
        Mark(date2, "EndDate", "Lokales Ende Datum");
        Mark(time2, "EndTime", "Lokales Ende Uhrzeit");
        Mark(type, row is null ? "Kind" : "KindLocked", "Zeitart");
        Mark(person, "Member", "Mitglied-ID");
        Mark(note, "Note", "Neutraler Korrekturvermerk ohne medizinische Angaben");
        layout.Add(new Label { Text = "Lokale Zeit · " + zone.Id + ". Doppelte Uhrzeit: früheres Vorkommen. Keine Rundung. Einsatzzeit innerhalb einer Schicht zählt in der Gesamtdauer nur einmal." });
        // A member id is asked for only when staff create a new entry; a revision keeps the stored
        // member.
        if (!own && row is null) layout.Add(person);
        layout.Add(type); layout.Add(date1); layout.Add(time1); layout.Add(date2); layout.Add(time2); layout.Add(note);
        // Every input change marks the form dirty, so List reload and closing ask before
        // discarding.
        date1.DateSelected += (_, _) => dirty = true;
        date2.DateSelected += (_, _) => dirty = true;
        time1.PropertyChanged += (_, e) => { if (e.PropertyName == "Time") dirty = true; };
        time2.PropertyChanged += (_, e) => { if (e.PropertyName == "Time") dirty = true; };
        type.SelectedIndexChanged += (_, _) => dirty = true;
        person.TextChanged += (_, _) => dirty = true;
        note.TextChanged += (_, _) => dirty = true;
        layout.Add(Action("Entwurf speichern", "Save", async () =>
        {
            // The date and time pickers are combined and resolved as local time in the page's
            // zone; an end that is not after the start is rejected.
            var a = ShiftParticipation.ResolveLocal((date1.Date + time1.Time).Value, zone.Id);
            var b = ShiftParticipation.ResolveLocal((date2.Date + time2.Time).Value, zone.Id);
            if (b <= a) throw new ArgumentException("Das Ende muss nach dem Beginn liegen.");
            if (row is null)
            {
                Guid? target = null;
                if (!own) { if (!Guid.TryParse(person.Text, out var parsed)) throw new ArgumentException("Gültige Mitglied-ID eingeben."); target = parsed; }
                // Staff must give a valid member id when creating; in own mode the target stays
                // null.
                await api.CreateTimeEntryAsync(own, new(id, type.SelectedIndex == 1 ? "incident" : "standby", a, b, zone.Id, note.Text ?? "", target), lifetime.Token);
            }
            else await api.ReviseTimeAsync(own, id, new(a, b, zone.Id, note.Text ?? ""), row.Version, lifetime.Token);
            // After a successful save the draft flag is cleared and the saved entry's detail is
            // shown.
            dirty = false; await Detail(id);
        }));
        layout.Add(Action("Verwerfen / neu laden", "Reload", () => Reload(List))); Show(layout);
        // The form always starts clean, whatever an earlier screen left in dirty.
        dirty = false; return Task.CompletedTask;
    }
    async Task Plan()
    {
        var layout = Form(); layout.Add(new Label { Text = "Planzeit wird als Entwurf übernommen. Tatsächliche Zeiten anschließend prüfen und einreichen." });
        // In own mode the member's shifts in the filter window are listed, using participation
        // times and falling back to the shift times.
        if (own)
            foreach (var shift in await api.GetMyShiftsAsync(start, end, lifetime.Token))
            {
                // Each button keeps the request id created when this screen was built, so repeated
                // clicks send the same id until the screen is rebuilt.
                var request = Guid.NewGuid();
                layout.Add(Action($"{shift.Title} · {Range(shift.Assignment.ParticipationStartUtc ?? shift.StartsAtUtc, shift.Assignment.ParticipationEndUtc ?? shift.EndsAtUtc)}", "Plan_" + shift.Assignment.AssignmentId, async () =>
                { var row = await api.TimeFromPlanAsync(true, new(request, shift.Assignment.AssignmentId), lifetime.Token); await Detail(row.EntryId); }));
            }
        else
        {
            // Staff enter an assignment id by hand; it is parsed only when the button is pressed.
            var assignment = new Entry { Placeholder = "Bestehende Assignment-ID" };
            Mark(assignment, "PlanAssignment", "Bestehende Schichtzuweisung");
            layout.Add(assignment); var request = Guid.NewGuid();
            layout.Add(Action("Planzeit übernehmen", "ImportPlan", async () =>
            {
                if (!Guid.TryParse(assignment.Text, out var assignmentId)) throw new ArgumentException("Gültige Assignment-ID eingeben.");
                var row = await api.TimeFromPlanAsync(false, new(request, assignmentId), lifetime.Token); await Detail(row.EntryId);
            }));
        }
        layout.Add(Action("Liste", "BackPlan", List)); Show(layout);
    }
    async Task History(Guid id, int historyOffset = 0)
    {
        // Revisions and events are paged with one shared offset.
        var history = await api.GetTimeHistoryAsync(own, id, historyOffset, lifetime.Token); var layout = Form();
        foreach (var row in history.Items) layout.Add(new Label { Text = $"Revision {row.Revision} · {Range(row.ActualStartUtc, row.ActualEndUtc)} · {row.Origin}\n{row.Note}" });
        foreach (var row in history.Events) layout.Add(new Label { Text = $"{Local(row.OccurredAtUtc):g} · {row.EventType} · Revision {row.Revision}\n{row.Note}" });
        if (historyOffset > 0) layout.Add(Action("Vorherige Revisionen", "PreviousHistory", () => History(id, Math.Max(0, historyOffset - 25))));
        // Next is shown while either list has more. For example, with Total 10 and EventTotal 40,
        // offset 0 shows Next because 25 is below 40, and offset 25 does not.
        if (historyOffset + 25 < Math.Max(history.Total, history.EventTotal)) layout.Add(Action("Weitere Revisionen", "NextHistory", () => History(id, historyOffset + 25)));
        layout.Add(Action("Nachweis", "BackDetail", () => Detail(id))); Show(layout);
    }
    async Task Report()
    {
        // The report uses the period, member and kind filters but not the status filter.
        var report = await api.GetTimeReportAsync(own, start, end, member, kind, lifetime.Token);
        var layout = Form();
        layout.Add(new Label { Text = $"Freigegebene Revisionen · {Range(start, end)}\nGesamtdienstzeit ohne Doppelzählung: {report.TotalSeconds} Sekunden\n{report.ApprovedEntryCount} Nachweise. An Zeitraumgrenzen geschnitten, nicht gerundet." });
        foreach (var category in report.CategorySeconds) layout.Add(new Label { Text = $"{ShiftTimeText.Kind(category.Key)}: {category.Value} Sekunden (Kategorie separat)" });
        layout.Add(Action("Liste", "BackReport", List)); Show(layout);
    }
    async Task Export()
    {
        if (!await DisplayAlert("CSV-Export", "Freigegebene Revisionen für den gewählten Zeitraum, Mitglieds- und Zeitartfilter exportieren? Der Zugriff wird protokolliert.", "Exportieren", "Zurück")) return;
        // The export always asks for approved entries and sends a fresh request id on each call.
        lifetime.Token.ThrowIfCancellationRequested(); var bytes = await api.ExportTimesAsync(new(Guid.NewGuid(), start, end, "approved", kind, member), lifetime.Token);
        lifetime.Token.ThrowIfCancellationRequested();
        // The CSV goes into the cache directory under a random name and is deleted in the finally
        // block, even when sharing fails or is cancelled.
        var path = Path.Combine(FileSystem.CacheDirectory, "Dienstzeiten_" + Guid.NewGuid().ToString("N") + ".csv");
        try
        {
            await File.WriteAllBytesAsync(path, bytes, lifetime.Token);
            lifetime.Token.ThrowIfCancellationRequested();
            // Export permission is checked again before sharing; if it was lost, the method
            // returns and the file is still deleted.
            if (!access.CanAccess("firedb.shiftplanning.time.export")) return;
            await Share.Default.RequestAsync(new ShareFileRequest { Title = "Dienstzeiten CSV", File = new ShareFile(path, "text/csv") });
        }
        finally { if (File.Exists(path)) File.Delete(path); }
    }
    async Task Close(bool force = false)
    {
        if (closing) return;
        // closing is set before the prompt, so a second close request during it is ignored.
        closing = true;
        // If the user declines and the lifetime is still alive, the page stays open. If access was
        // revoked during the prompt, it closes anyway.
        if (!force && dirty && !await DisplayAlert("Entwurf verwerfen?", "Ungespeicherte Eingaben verwerfen?", "Schließen", "Zurück")
            && !lifetime.IsCancellationRequested) { closing = false; return; }
        lifetime.Cancel(); access.Changed -= AccessChanged;
        ShiftRefreshSession.Invalidated -= RefreshInvalidated;
        ShiftRefreshSession.FreshnessChanged -= FreshnessChanged;
        Content = null;
        Closed?.Invoke(this, EventArgs.Empty);
        // The page is popped only if it is still the top modal page.
        if (Navigation.ModalStack.LastOrDefault() == this)
            await Navigation.PopModalAsync();
    }
    void AccessChanged(object? sender, EventArgs args)
    {
        // Cancelling right away stops requests that are in flight. The forced close then runs on
        // the main thread.
        lifetime.Cancel();
        MainThread.BeginInvokeOnMainThread(async () => { Content = null; await Close(true); });
    }
    /// <summary>
    /// Returning true stops the default back navigation; Close decides whether the page really
    /// leaves.
    /// </summary>
    protected override bool OnBackButtonPressed() { Close(); return true; }
    /// <summary>
    /// Cleans up also when the page leaves without Close. Closed is raised only if Close has not
    /// already raised it.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing(); lifetime.Cancel();
        access.Changed -= AccessChanged;
        ShiftRefreshSession.Invalidated -= RefreshInvalidated;
        ShiftRefreshSession.FreshnessChanged -= FreshnessChanged;
        Content = null;
        if (!closing) { closing = true; Closed?.Invoke(this, EventArgs.Empty); }
    }
    /// <summary>
    /// Reacts only to invalidation of time entries.
    /// </summary>
    async void RefreshInvalidated(IReadOnlyList<string> models)
    {
        if (!models.Contains("time_entries") || closing || lifetime.IsCancellationRequested) return;
        // When there are unsaved edits, a running action or a batch selection, the user only gets
        // a notice, so nothing is lost.
        if (dirty || busy || selected.Count > 0)
        {
            message.Text = "Neuere Informationen verfügbar. Ihr Entwurf bleibt erhalten; vor dem Speichern wird die Version geprüft.";
            return;
        }
        // Otherwise the list is reloaded, which replaces whatever screen is currently shown.
        await Run(List);
    }
}
