/*
 * Shows and edits a member's own availability entries, or service-recorded absences, together with
 * their conflicts against shift assignments, and starts replacement requests for those conflicts.
 * Each screen (list, range picker, editor, conflicts, candidates) is rebuilt from Form() and
 * swapped in through Show(). Every button runs through Run, which allows one action at a time and
 * maps API errors to messages or a forced close. The shared offset, start/end range and dirty flag
 * carry state between screens. The lifetime token, the event subscriptions and the Closed event
 * are torn down once, either by Close or by OnDisappearing.
 */
using FireDB.Services;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.ShiftPlanning;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System.ComponentModel;
using System.Net;

namespace FireDB.Views;
public sealed class ShiftInternalAvailabilityPage : ContentPage
{
    private readonly IShiftPlanningApiClient api;
    private readonly IAccessContextService access;
    private readonly bool own;
    private readonly TimeZoneInfo zone;
    private readonly Guid? occurrence, availability;
    private readonly CancellationTokenSource lifetime = new();
    private readonly Label message = new();
    private DateTimeOffset start, end;
    private int offset;
    private bool busy, closing, dirty, started;
    public event EventHandler? Closed;
    /// <summary>
    /// Own mode needs the own-manage permission even to view; otherwise read permission is enough.
    /// </summary>
    private bool Allowed => access.CanAccess(own ? "firedb.shiftplanning.availability.own.manage" : "firedb.shiftplanning.availability.read");
    private bool Writable => access.CanAccess(own ? "firedb.shiftplanning.availability.own.manage" : "firedb.shiftplanning.absence.manage");
    /// <summary>
    /// Replacement requests exist only in service mode and need write access plus both the manage
    /// and the exchange-approve permissions.
    /// </summary>
    private bool CanRequest => !own && Writable && access.CanAccess("firedb.shiftplanning.manage") && access.CanAccess("firedb.shiftplanning.exchange.approve");
    public ShiftInternalAvailabilityPage(IShiftPlanningApiClient api, IAccessContextService access, bool own, string timeZone, Guid? occurrence = null, DateTimeOffset? start = null, DateTimeOffset? end = null, Guid? availability = null)
    {
        // FindSystemTimeZoneById throws for an unknown id, so construction fails before any screen
        // is built.
        this.api = api; this.access=access; this.own = own; this.occurrence = occurrence; this.availability = availability; zone = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
        // Without explicit bounds, the range starts at local midnight today in the page zone and
        // spans 31 days.
        this.start = start ?? ShiftParticipation.ResolveLocal(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).Date, zone.Id); this.end = end ?? this.start.AddDays(31); Title = own ? "Meine Verfügbarkeit" : "Abwesenheiten und Ersatzbedarf"; SetDynamicResource(VisualElement.BackgroundColorProperty, "FullscreenWindowBackground");
        var form = Form();
        // The entry screen is chosen as follows: an occurrence in own mode with no availability
        // opens a new-entry editor; neither occurrence nor availability opens the list; anything
        // else opens the conflicts screen.
        form.Add(Action("Erneut laden", "Retry", occurrence is not null && own && availability is null ? ()=>Edit() : occurrence is null && availability is null ? List : Conflicts));
        Show(form);
        access.Changed += AccessChanged;
        ShiftRefreshSession.Invalidated += RefreshInvalidated;
        ShiftRefreshSession.FreshnessChanged += FreshnessChanged;
        // The started flag keeps a repeated Loaded event from reloading over the current screen.
        Loaded += async (_, _) => { if (started) return; started = true; await Run(occurrence is not null && own && availability is null ? ()=>Edit() : occurrence is null && availability is null ? List : Conflicts); };
    }
    /// <summary>
    /// Weak references let buttons from discarded screens be collected; dead entries are pruned in
    /// Action.
    /// </summary>
    private readonly List<WeakReference<Button>> writeButtons = [];
    private readonly Label connectionState = new() { AutomationId = "InternalAvailability_Connection" };
    private void ApplyWriteGate()
    {
        // This only disables; re-enabling happens through Enable, which sets every control and
        // then calls back here, so write buttons stay off while the session is not writable.
        foreach(var reference in writeButtons) if(reference.TryGetTarget(out var button) && !ShiftRefreshSession.Writable) button.IsEnabled=false;
        connectionState.Text = ShiftRefreshSession.Writable ? "" : "Verbindung / Rechte noch nicht revalidiert. Schreiben gesperrt; Entwurf bleibt erhalten.";
    }
    /// <summary>
    /// Runs on the main thread because it touches controls, and does nothing once the page is
    /// closing.
    /// </summary>
    private void FreshnessChanged() => MainThread.BeginInvokeOnMainThread(() => { if(closing) return; Enable(Allowed && !busy); ApplyWriteGate(); });
    private Button Action(string text, string id, Func<Task> action)
    {
        var b = new Button { Text = text, AutomationId = "InternalAvailability_" + id, MinimumHeightRequest = 40 };
        // Only Save, Deactivate, OpenReplacement and Candidate_ buttons are gated by session
        // writability, both at creation and on later freshness changes.
        if(id is "Save" or "Deactivate" or "OpenReplacement" || id.StartsWith("Candidate_")) { writeButtons.RemoveAll(x=>!x.TryGetTarget(out _)); writeButtons.Add(new (b)); b.IsEnabled=ShiftRefreshSession.Writable; }
        // Routing clicks through Run gives every action the busy guard, permission check and error
        // handling.
        SemanticProperties.SetDescription(b, text); b.Clicked += async (_, _) => await Run(action); return b;
    }
    private VerticalStackLayout Form()
    {
        var f = new VerticalStackLayout { Padding = 20, Spacing = 10 };
        (connectionState.Parent as Layout)?.Remove(connectionState); (message.Parent as Layout)?.Remove(message);
        f.Add(connectionState); f.Add(Action("Verbindung erneut prüfen", "RefreshConnection", () => { ShiftRefreshSession.Changed(); return Task.CompletedTask; }));
        // The close button bypasses Run and is skipped by Enable, so it stays usable during a
        // running action; the message is cleared for each new screen.
        ApplyWriteGate();var close=new Button{Text="Schließen",AutomationId="InternalAvailability_Close"};close.Clicked+=async(_,_)=>await Close();f.Add(close);message.Text="";f.Add(message);return f;
    }
    /// <summary>
    /// After the page is closed, a load that finishes late throws here instead of repopulating
    /// Content; Run swallows the cancellation.
    /// </summary>
    private void Show(VerticalStackLayout form) { lifetime.Token.ThrowIfCancellationRequested(); Content = new ScrollView { Content = form }; }
    private DateTimeOffset Local(DateTimeOffset value) => TimeZoneInfo.ConvertTime(value, zone);
    private string Range(DateTimeOffset a, DateTimeOffset b) => $"{Local(a):dd.MM.yyyy HH:mm}–{Local(b):dd.MM.yyyy HH:mm}";
    /// <summary>
    /// Only direct children of the stack are toggled.
    /// </summary>
    private void Enable(bool value) { if (Content is ScrollView { Content: VerticalStackLayout l }) foreach (var c in l.Children.OfType<VisualElement>()) if(c.AutomationId != "InternalAvailability_Close") c.IsEnabled = value; ApplyWriteGate(); }
    /// <summary>
    /// Calls made while busy, closing, unauthorized or cancelled are dropped, not queued. 401, 403
    /// and 404 discard the draft and force a close; 409 keeps the draft. Other API errors show the
    /// reason code, and ArgumentException carries validation text from the forms. The finally block
    /// re-enables only if the page is not closing.
    /// </summary>
    private async Task Run(Func<Task> action){if(busy||closing||!Allowed||lifetime.IsCancellationRequested)return;busy=true;Enable(false);try{await action();}catch(OperationCanceledException){}catch(ShiftPlanningApiException e)when(e.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound){dirty=false;await Close(true);}catch(ShiftPlanningApiException e){message.Text=e.StatusCode==HttpStatusCode.Conflict?"Stand oder Zeitraum geändert. Ihr Entwurf bleibt erhalten. Zum Verwerfen und Neuladen die Liste wählen.":"Die Aktion wurde abgelehnt: " + e.ReasonCode;}catch(ArgumentException e){message.Text=e.Message;}catch(Exception){message.Text="Verbindung fehlgeschlagen. Bitte erneut versuchen.";}finally{busy=false;if(!closing)Enable(Allowed);}}
    /// <summary>
    /// Asks before discarding only when the editor has unsaved changes.
    /// </summary>
    private async Task Reload(Func<Task> action){if(dirty&&!await DisplayAlert("Entwurf verwerfen?","Den aktuellen Stand laden und ungespeicherte Eingaben verwerfen?","Neuladen","Zurück"))return;lifetime.Token.ThrowIfCancellationRequested();dirty=false;await action();}
    private async Task List()
    {
        var page = await api.GetInternalAvailabilityAsync(own, start, end, offset, lifetime.Token);
        var form = Form();
        form.Add(new Label { Text = $"FireDB-interne Erklärungen · {zone.Id}\n{Range(start,end)}\nVerfügbarkeit ist keine Dienstzusage. Abwesenheit entfernt bestehende Schichtzuweisungen nicht." });
        form.Add(Action("Zeitraum ändern", "Range", ChangeRange)); form.Add(Action("Konflikte und Ersatzbedarf", "Conflicts", async()=>{offset=0;await Conflicts();}));
        if(Writable) form.Add(Action(own?"Eintrag erstellen":"Dienstliche Abwesenheit erstellen","New",()=>Edit()));
        foreach (var row in page.Items)
        {
            var panel = form; panel.Add(new Label { Text = $"{Range(row.StartUtc,row.EndUtc)} · {ShiftInternalAvailabilityText.Status(row.Status)} · {(row.IsActive?"aktiv":"deaktiviert")}" + (own?"":$"\nMitglied {row.MemberId} · {(row.Origin=="service" ? "dienstlich erfasst" : "selbst erklärt")}") });
            // An edit button appears only for active rows whose origin matches the mode: "self" in
            // own mode, "service" otherwise.
            if (Writable && row.IsActive && row.Origin == (own ? "self" : "service")) form.Add(Action("Bearbeiten", row.AvailabilityId.ToString(), ()=>Edit(row)));
        }
        if (page.Total == 0) form.Add(new Label { Text = "Keine interne Erklärung im Zeitraum. Status: nicht angegeben." });
        // Showing a freshly loaded list leaves no draft, so dirty is reset.
        Pages(form, page.Total, List); Show(form); dirty = false;
    }
    /// <summary>
    /// The page size is fixed at 25. For example, with offset 25 and total 60, Previous goes to 0
    /// and Next to 50; at 50, 50+25 ≥ 60, so no Next is offered.
    /// </summary>
    private void Pages(VerticalStackLayout f, int total, Func<Task> load){if(offset>0)f.Add(Action("Vorherige","Previous",async()=>{offset=Math.Max(0,offset-25);await load();}));if(offset+25<total)f.Add(Action("Weitere","Next",async()=>{offset+=25;await load();}));}
    private Task ChangeRange()
    {
        var form=Form(); var left=new DatePicker{Date=Local(start).Date,AutomationId="Availability_RangeStart"}; var right=new DatePicker{Date=Local(end).Date,AutomationId="Availability_RangeEnd"}; SemanticProperties.SetDescription(left,"Zeitraum Beginn einschließlich"); SemanticProperties.SetDescription(right,"Zeitraum Ende ausschließlich");
        // Dates are resolved at local midnight. A range that is empty, reversed or longer than 366
        // days throws before start and end change, so the old range stays; a valid range resets
        // paging.
        form.Add(new Label{Text="Beginn einschließlich / Ende ausschließlich · maximal 366 Tage"});form.Add(left);form.Add(right);form.Add(Action("Zeitraum laden","ApplyRange",async()=>{var a=ShiftParticipation.ResolveLocal(left.Date.Value,zone.Id);var b=ShiftParticipation.ResolveLocal(right.Date.Value,zone.Id);if(b<=a||b-a>TimeSpan.FromDays(366))throw new ArgumentException("Zeitraum muss positiv und höchstens 366 Tage lang sein.");start=a;end=b;offset=0;await List();}));form.Add(Action("Bisherige Liste","CancelRange",List));Show(form);return Task.CompletedTask;
    }
    private Task Edit(ShiftInternalAvailability? row=null)
    {
        // The id is created once per editor, so retrying Save from the same form reuses it.
        var form=Form(); var id=row?.AvailabilityId??Guid.NewGuid();
        // New entries default to one to two hours from now, or to the page range when an
        // occurrence was given; all values are shown in the page zone.
        var a=Local(row?.StartUtc??(occurrence is null?DateTimeOffset.UtcNow.AddHours(1):start));var b=Local(row?.EndUtc??(occurrence is null?DateTimeOffset.UtcNow.AddHours(2):end));
        var dayA=new DatePicker{Date=a.Date,AutomationId="Availability_StartDate"};var timeA=new TimePicker{Time=a.TimeOfDay,AutomationId="Availability_StartTime"};var dayB=new DatePicker{Date=b.Date,AutomationId="Availability_EndDate"};var timeB=new TimePicker{Time=b.TimeOfDay,AutomationId="Availability_EndTime"};
        // Service mode offers only the unavailable status. Own mode preselects unavailable for
        // unavailable rows or when an occurrence was given.
        var state=new Picker{AutomationId="Availability_Status",Title="Interner Status",ItemsSource=own?new[]{"Verfügbar","Nicht verfügbar"}:["Nicht verfügbar"],SelectedIndex=own?row?.Status=="unavailable"||occurrence!=null?1:0:0};
        // The member of an existing row cannot be changed.
        var member=new Entry{AutomationId="Availability_Member",Placeholder="Vorhandene QUAVIVEL-Mitglied-ID",Text=row?.MemberId.ToString()??"",IsReadOnly=row is not null}; SemanticProperties.SetDescription(dayA,"Lokales Beginndatum");SemanticProperties.SetDescription(dayB,"Lokales Enddatum");SemanticProperties.SetDescription(timeA,"Lokale Beginnzeit");SemanticProperties.SetDescription(timeB,"Lokale Endzeit");SemanticProperties.SetDescription(state,"FireDB-interner Status");SemanticProperties.SetDescription(member,"Vorhandene Mitglied-ID");
        form.Add(new Label{Text=$"Lokale Zeiten · {zone.Id}. Bei doppelt vorkommender Uhrzeit gilt der frühere Zeitpunkt.\nLaufende eigene Einträge: nur Ende korrigierbar. Vergangene eigene Einträge sind gesperrt. Dienstliche Korrekturen: höchstens 30 Tage rückwirkend."});if(!own)form.Add(member);form.Add(state);form.Add(new Label{Text="Beginn"});form.Add(dayA);form.Add(timeA);form.Add(new Label{Text="Ende (ausschließlich)"});form.Add(dayB);form.Add(timeB);
        // Any edit marks the draft dirty; the initial values are cleared by the reset after Show.
        dayA.DateSelected+=(_,_)=>dirty=true;dayB.DateSelected+=(_,_)=>dirty=true;timeA.PropertyChanged+=(_,e)=>{if(e.PropertyName==nameof(TimePicker.Time))dirty=true;};timeB.PropertyChanged+=(_,e)=>{if(e.PropertyName==nameof(TimePicker.Time))dirty=true;};state.SelectedIndexChanged+=(_,_)=>dirty=true;member.TextChanged+=(_,_)=>dirty=true;
        form.Add(Action("Speichern", "Save", async () =>
        {
            // In service mode, a member id that is not a GUID aborts the save with a message; own
            // mode sends no member.
            Guid? m=null; if(!own){ if(!Guid.TryParse(member.Text,out var x)) throw new ArgumentException("Vorhandene Mitglied-ID eingeben."); m=x; }
            var valueStatus = own && state.SelectedIndex==0 ? "available" : "unavailable";
            var value=new ShiftInternalAvailabilityWrite(id,valueStatus,ShiftParticipation.ResolveLocal((dayA.Date+timeA.Time).Value,zone.Id),ShiftParticipation.ResolveLocal((dayB.Date+timeB.Time).Value,zone.Id),m);
            // Only absences need confirmation; declining keeps the draft.
            if(valueStatus=="unavailable"&&!await DisplayAlert("Abwesenheit speichern","Bestehende Schichten bleiben zugewiesen. Bei Überschneidung wird Ersatzbedarf angezeigt; eine Vertretung muss separat freigegeben werden.","Speichern","Zurück"))return;
            // The page may have closed while the dialog was open, so this checks before sending.
            lifetime.Token.ThrowIfCancellationRequested();
            // New entries send version 0. After the save, the range narrows to the saved span and
            // the conflicts for it are shown.
            await api.SaveInternalAvailabilityAsync(own,value,row?.Version??0,lifetime.Token);dirty=false;offset=0;start=value.StartUtc;end=value.EndUtc;await Conflicts();
        }));
        // The row's version is sent with the deactivation, and on success the list is reloaded.
        if(row is not null)form.Add(Action("Deaktivieren","Deactivate",async()=>{if(!await DisplayAlert("Eintrag deaktivieren?","Der Eintrag bleibt in der Historie erhalten. Schichtzuweisungen bleiben unverändert.","Deaktivieren","Zurück"))return;lifetime.Token.ThrowIfCancellationRequested();await api.RemoveInternalAvailabilityAsync(own,id,row.Version,lifetime.Token);dirty=false;await List();}));
        form.Add(Action("Liste neu laden","Reload",()=>Reload(List)));
        Show(form);dirty=false;return Task.CompletedTask;
    }
    private async Task Conflicts()
    {
        // The occurrence and availability filters narrow the conflicts. The offset is shared with
        // the list, so switching screens resets it to 0.
        var page=await api.GetAbsenceConflictsAsync(own,start,end,offset,occurrence,lifetime.Token,availability);var form=Form();form.Add(Action("Verfügbarkeiten","List",async()=>{offset=0;await List();}));
        form.Add(new Label{Text=$"{page.Total} Überschneidungen. Bestehende Assignments bleiben unverändert."});
        // Detailed times are read only when details are not hidden. The position falls back from
        // name to role id to slot id. A request button is offered only if the user may request,
        // details are visible and no exchange request exists yet.
        foreach(var row in page.Items){var panel=form;panel.Add(new Label{Text=row.DetailsHidden?"Ersatzbedarf · Personendetails geschützt":$"Schicht {row.OccurrenceTitle}\nPosition {row.PositionName??row.RoleId?.ToString()??row.SlotId?.ToString()} · Fahrzeug {row.VehicleName??"–"}\nMitglied {row.MemberId}\nTeilnahme {Range(row.ParticipationStartUtc!.Value,row.ParticipationEndUtc!.Value)}\nKonflikt {Range(row.OverlapStartUtc!.Value,row.OverlapEndUtc!.Value)}\nBesetzung {row.CoverageState} · Lösung {row.ResolutionStatus}"});if(CanRequest&&!row.DetailsHidden&&row.ExchangeRequestId is null)form.Add(Action("Vertretung anfragen","Replacement_"+row.AssignmentId,()=>Replacement(row)));}
        Pages(form,page.Total,Conflicts);Show(form);dirty=false;
    }
    private async Task Replacement(ShiftAbsenceConflict conflict, int candidateOffset = 0)
    {
        // Candidates page with their own offset, separate from the shared list/conflict offset.
        var candidatesPage = await api.GetAbsenceCandidatesAsync(conflict.AvailabilityId!.Value, conflict.AssignmentId!.Value, candidateOffset, lifetime.Token);
        var form = Form();
        // One request id per candidate screen, so a retried request from the same screen reuses
        // it.
        var requestId = Guid.NewGuid();
        form.Add(Action("Offene Vertretung anfragen", "OpenReplacement", ()=>Request(null)));
        form.Add(new Label { Text = "Geeignete Kandidaten · B5-/B6-Hinweise bleiben für die Freigabe maßgeblich" });
        foreach (var candidate in candidatesPage.Items)
            form.Add(Action($"{candidate.DisplayName} · {ShiftInternalAvailabilityText.Status(candidate.InternalAvailability)} · {candidate.Status}", "Candidate_" + candidate.MemberId, () => Request(candidate.MemberId)));
        if(candidateOffset>0)form.Add(Action("Vorherige Kandidaten","PreviousCandidates",()=>Replacement(conflict,Math.Max(0,candidateOffset-25))));
        if(candidateOffset+25<candidatesPage.Total)form.Add(Action("Weitere Kandidaten","NextCandidates",()=>Replacement(conflict,candidateOffset+25)));
        form.Add(Action("Konflikte", "BackConflicts", Conflicts));
        Show(form);
        async Task Request(Guid? member)
        {
            if(!await DisplayAlert("Dienstliche Vertretungsanfrage", "Die Anfrage wird ausdrücklich dienstlich gestartet. Annahme und Freigabe erfolgen im bestehenden Vertretungsworkflow.", "Anfragen", "Zurück")) return;
            lifetime.Token.ThrowIfCancellationRequested();
            // The availability version is sent along with the request; on success the page returns
            // to the conflicts.
            await api.RequestAbsenceReplacementAsync(new ShiftConflictReplacementWrite(requestId, conflict.AvailabilityId!.Value, conflict.AssignmentId!.Value, member), conflict.AvailabilityVersion!.Value, lifetime.Token);
            await Conflicts();
        }
    }
    /// <summary>
    /// A declined discard prompt re-opens the page unless it was cancelled meanwhile. Otherwise it
    /// cancels pending work, unsubscribes, raises Closed and pops itself only if it is the top
    /// modal.
    /// </summary>
    private async Task Close(bool force=false){if(closing)return;closing=true;if(!force&&dirty)if(!await DisplayAlert("Entwurf verwerfen?","Ungespeicherte Eingaben verwerfen?","Schließen","Zurück")&&!lifetime.IsCancellationRequested){closing=false;return;}lifetime.Cancel();access.Changed-=AccessChanged;ShiftRefreshSession.Invalidated-=RefreshInvalidated;ShiftRefreshSession.FreshnessChanged-=FreshnessChanged;Content=null;Closed?.Invoke(this,EventArgs.Empty);if(Navigation.ModalStack.LastOrDefault()==this)await Navigation.PopModalAsync();}
    private void AccessChanged(object? sender, EventArgs args)
    {
        // Cancelling before switching threads stops pending requests at once; the forced close
        // then runs on the main thread.
        lifetime.Cancel();
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            Content = null;
            await Close(true);
        });
    }
    /// <summary>
    /// Back is always consumed so Close can ask about unsaved input.
    /// </summary>
    protected override bool OnBackButtonPressed(){ _ = Close(); return true; }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        lifetime.Cancel();
        access.Changed -= AccessChanged;
        ShiftRefreshSession.Invalidated -= RefreshInvalidated;
        ShiftRefreshSession.FreshnessChanged -= FreshnessChanged;
        Content = null;
        // When Close already ran, closing is set and Closed is not raised twice.
        if (!closing) { closing = true; Closed?.Invoke(this, EventArgs.Empty); }
    }
    private async void RefreshInvalidated(IReadOnlyList<string> models)
    {
        // Only invalidations of availability_conflicts trigger a reload.
        if (!models.Contains("availability_conflicts") || closing || lifetime.IsCancellationRequested) return;
        // An open draft or a running action is not replaced; only a notice is shown.
        if (dirty || busy) { message.Text = "Neuere Informationen verfügbar. Ihr Entwurf bleibt erhalten; vor dem Speichern wird die Version geprüft."; return; }
        // Reloads the conflicts when an occurrence or availability was given, otherwise the list.
        await Run(occurrence is not null || availability is not null ? Conflicts : List);
    }
}
