/*
 * Manages part of the shift-planning view: creating a calendar, moving through periods in the
 * calendar's time zone, filling the side rail, styling the mode buttons and showing sections by
 * permission. It also runs a background refresh tied to the hosting window. The refresh pages
 * change hints from the API with a stored cursor and reloads the planner or detail only when no
 * modal page is open. Write buttons are re-enabled only after a pass succeeds. Window activation
 * and deactivation switch the loop on and off, and Dispose detaches it and stops its lifetime.
 */
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.ShiftPlanning;
using FireDB.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
namespace FireDB.Views;
public sealed partial class View_ShiftPlanning:ContentView,IDisposable
{
 /// <summary>
 /// Keeps only stations whose OrtswehrId parses as an int and whose name is not blank, sorted
 /// ignoring case. The chosen name is mapped back to the first matching entry, so duplicate names
 /// resolve to the earlier one. Returns true only after the API call, and API exceptions propagate
 /// to the caller.
 /// </summary>
 private async Task<bool> CreateCalendarAsync()
 {
  var stations=(await api.GetStationsAsync(cts?.Token??default))
   .Select(x=>new{Station=x,ValidId=int.TryParse(x.OrtswehrId,out var id)?(int?)id:null})
   .Where(x=>x.ValidId.HasValue && !string.IsNullOrWhiteSpace(x.Station.Name))
   .OrderBy(x=>x.Station.Name,StringComparer.CurrentCultureIgnoreCase).ToList();
  // With no eligible station, the user is told so and nothing is created.
  if(stations.Count==0){await Alert("Kalender anlegen","Es ist keine auswählbare Ortswehr/Wache vorhanden.");return false;}
  var stationName=await ActionSheet("Ortswehr/Wache auswählen","Abbrechen",stations.Select(x=>x.Station.Name).ToArray());
  var selected=stations.FirstOrDefault(x=>string.Equals(x.Station.Name,stationName,StringComparison.CurrentCulture));
  // Mit Abbrechen und ordnungsgemäß nicht zuordenbaren Stationsdaten wird nichts geschrieben.
  if(selected?.ValidId is not int stationId)return false;
  // Prompt yields null when the view has no page, and the blank check then aborts creation.
  var name=await Prompt("Kalender anlegen","Name des Schichtplans","Schichtplan "+selected.Station.Name);
  if(string.IsNullOrWhiteSpace(name))return false;
  // The time zone is fixed to Europe/Berlin here; the name is stored trimmed.
  await api.CreateCalendarAsync(new ShiftCalendarWrite(stationId,name.Trim(),null,"Europe/Berlin",null,null),cts?.Token??default);return true;
 }
 /// <summary>
 /// Shifts the anchor by one period in the given direction, counted on the calendar-local date. For
 /// example, a local day 10 with direction -1 in Week mode becomes day 3. In Month mode, a 31st
 /// moved into a 30-day month clamps to the 30th. Any mode other than Week or Month moves by years.
 /// </summary>
 private void Move(int direction)
 {
  var day=CalendarLocal(anchor).Date; // Navigation zählt im Kalender der Ortswehr.
  var moved=mode switch{ShiftPlanningPeriodMode.Week=>day.AddDays(7*direction),ShiftPlanningPeriodMode.Month=>day.AddMonths(direction),_=>day.AddYears(direction)};
  // The shifted date is local midnight, so the stored anchor is that midnight expressed in UTC.
  anchor=CalendarUtc(moved);
 }
 /// <summary>
 /// With no calendar selected, the rail shows setup text and offers the create button only to users
 /// with the manage permission. Otherwise it shows placeholder text that depends on the own-scope
 /// flag.
 /// </summary>
 private void EmptyRail()
 {
  rail.Clear();
  if(calendars.SelectedItem is null)
  {
   rail.Add(Text("Kalender einrichten",true));
   rail.Add(Text("Legen Sie zuerst einen Kalender an. Danach steht die Wochen-, Monats- und Jahresansicht sofort zur Verfügung.",false));
   if(access.CanAccess("firedb.shiftplanning.manage"))
   {
    var create=Button("Kalender anlegen","ShiftPlanning_CreateCalendar");
    create.SetDynamicResource(VisualElement.BackgroundColorProperty,"TagesleuchtRot");
    create.SetDynamicResource(Microsoft.Maui.Controls.Button.TextColorProperty,"White");
    // A successful creation triggers full reinitialization, and API failures are routed into the
    // status line.
    create.Clicked+=async(_,_)=>{try{if(await CreateCalendarAsync())await InitializeAsync();}catch(ShiftPlanningApiException x){ShowError(x);}};
    rail.Add(create);
   }
   return;
  }
  rail.Add(Text(own?"Mein Schichtplan":"Schichtdetail",true));
  rail.Add(Text(own?"Wählen Sie eine eigene Schicht aus.":"Wählen Sie eine Schicht aus dem Planner.",false));
 }
 private void UpdateActiveButtons()
 {
  SetSelected(all,!own);SetSelected(mine,own);
  SetSelected(weekMode,mode==ShiftPlanningPeriodMode.Week);SetSelected(monthMode,mode==ShiftPlanningPeriodMode.Month);
  SetSelected(yearMode,mode==ShiftPlanningPeriodMode.Year);
 }
 /// <summary>
 /// Dynamic resources are used so the colours follow theme changes without rebuilding the buttons.
 /// </summary>
 private static void SetSelected(Button button,bool selected)
 {
  button.SetDynamicResource(VisualElement.BackgroundColorProperty,selected?"TagesleuchtRot":"FullscreenSecondaryActionBackground");
  button.SetDynamicResource(Microsoft.Maui.Controls.Button.TextColorProperty,selected?"White":"FullscreenSecondaryActionForeground");
  button.SetDynamicResource(Microsoft.Maui.Controls.Button.BorderColorProperty,selected?"TagesleuchtRot":"FullscreenSecondaryActionBorder");
 }
 /// <summary>
 /// Retry appears only for Offline and Error; Forbidden, NotFound and Conflict from ShowError leave
 /// it hidden.
 /// </summary>
 private void SetState(string state,string message)
 {
  viewModel.State=state; status.Text=message; retry.IsVisible=state is "Offline" or "Error";
 }
 private void ShowError(ShiftPlanningApiException error)
 {
  var state=error.StatusCode switch{System.Net.HttpStatusCode.Forbidden=>"Forbidden",System.Net.HttpStatusCode.NotFound=>"NotFound",System.Net.HttpStatusCode.Conflict=>"Conflict",_=>"Error"};
  SetState(state,"Fehler: "+error.ReasonCode);
 }
 /// <summary>
 /// Runs when permissions change. It bumps the integration generation, marks the session as not
 /// revalidated, cancels running loads and clears the rail before anything is reloaded. With
 /// neither read permission, the refresh loop is detached and no reload happens.
 /// </summary>
 private async void AccessChanged(object? sender,EventArgs e)
 {
  try
  {
   integrationAccessGeneration++;ShiftRefreshSession.Revalidated=false;
   Cancel();rail.Clear();this.add.IsVisible=access.CanAccess("firedb.shiftplanning.manage");
   if(!access.CanAccess("firedb.shiftplanning.read") && !access.CanAccess("firedb.shiftplanning.own.read")){DetachRefresh();return;}
   NormalizeScope();await InitializeAsync();
  }catch(ObjectDisposedException){}
 }
 /// <summary>
 /// After toggling section visibility, this decides the own-scope flag. A system admin or a
 /// non-member always gets false, and a member without the read permission gets true. A member who
 /// also has read keeps the current choice.
 /// </summary>
 private void NormalizeScope()
 {
  timeOwn.IsVisible=access.CanAccess("firedb.shiftplanning.time.own.manage");
  timeAdmin.IsVisible=access.CanAccess("firedb.shiftplanning.time.read");
  internalAvailability.IsVisible=access.CanAccess("firedb.shiftplanning.availability.own.manage");
  absences.IsVisible=access.CanAccess("firedb.shiftplanning.availability.read");
  integrations.IsVisible=access.CanAccess("firedb.shiftplanning.integration.manage");
  ownAvailability.IsVisible=access.CanAccess("firedb.shiftplanning.own.read");
  var administrator=access.CanAccess("firedb.shiftplanning.read");var member=access.CanAccess("firedb.shiftplanning.own.read");
  // Systemadmin liest den eigenen Bereich nicht als Mitgliedsscope.
  if(access.IsSystemAdmin){own=false;return;}
  if(!member){own=false;return;}
  if(!administrator)own=true;
 }
 private static Button Button(string text,string automationId)
 {
  Button button=new(){Text=text,AutomationId=automationId,Padding=new Thickness(9,3),HeightRequest=32,MinimumHeightRequest=32,MinimumWidthRequest=0,FontSize=12,FontAttributes=FontAttributes.None,CornerRadius=4,BorderWidth=1,HorizontalOptions=LayoutOptions.Start,Shadow=null};
  button.SetDynamicResource(VisualElement.BackgroundColorProperty,"FullscreenSecondaryActionBackground");
  button.SetDynamicResource(Microsoft.Maui.Controls.Button.TextColorProperty,"FullscreenSecondaryActionForeground");
  button.SetDynamicResource(Microsoft.Maui.Controls.Button.BorderColorProperty,"FullscreenSecondaryActionBorder");
  return button;
 }
 private static Label Text(string value,bool strong=false)
 {
  Label label=new(){Text=value,FontAttributes=strong?FontAttributes.Bold:FontAttributes.None,Padding=4};
  label.SetDynamicResource(Label.TextColorProperty,strong?"TxtPrimary":"TxtSecondary");
  return label;
 }
 /// <summary>
 /// Null while the view is not in a window, so the dialog helpers below return null, false or a
 /// completed task.
 /// </summary>
 private Page? Page=>Window?.Page;
 private Task<string?> Prompt(string title,string message,string initial="")=>Page?.DisplayPromptAsync(title,message,"OK","Cancel",null,-1,null,initial)??Task.FromResult<string?>(null);
 private Task Alert(string title,string message)=>Page?.DisplayAlert(title,message,"OK")??Task.CompletedTask;
 private Task<bool> Confirm(string title,string message)=>Page?.DisplayAlert(title,message,"Ja","Nein")??Task.FromResult(false);
 private Task<string?> ActionSheet(string title,string cancel,params string[] buttons)=>Page?.DisplayActionSheet(title,cancel,null,buttons)??Task.FromResult<string?>(null);
 /// <summary>
 /// Treats the value as wall-clock time in the selected calendar's zone and converts it to UTC. If
 /// the zone cannot be resolved, or the time is rejected by the conversion, the device's local zone
 /// is used instead.
 /// </summary>
 private DateTimeOffset CalendarUtc(DateTime value)
 {
  try{var zone=ShiftParticipation.FindTimeZone((calendars.SelectedItem as ShiftCalendarSummary)?.TimeZone);return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(value,DateTimeKind.Unspecified),zone));}
  catch(TimeZoneNotFoundException){return new DateTimeOffset(value).ToUniversalTime();}
  catch(InvalidTimeZoneException){return new DateTimeOffset(value).ToUniversalTime();}
  catch(ArgumentException){return new DateTimeOffset(value).ToUniversalTime();}
 }
 /// <summary>
 /// The inverse of CalendarUtc, with the same fallback to device local time.
 /// </summary>
 private DateTimeOffset CalendarLocal(DateTimeOffset value)
 {
  try{var calendarTime=(calendars.SelectedItem as ShiftCalendarSummary)?.TimeZone;var zone=ShiftParticipation.FindTimeZone(calendarTime);return TimeZoneInfo.ConvertTime(value,zone);}
  catch(TimeZoneNotFoundException){return value.ToLocalTime();}
  catch(InvalidTimeZoneException){return value.ToLocalTime();}
  catch(ArgumentException){return value.ToLocalTime();}
 }
 /// <summary>
 /// Cancels and disposes both token sources and bumps detailGeneration, so later loads start with
 /// fresh tokens.
 /// </summary>
 private void Cancel(){cts?.Cancel();cts?.Dispose();cts=null;detailCts?.Cancel();detailCts?.Dispose();detailCts=null;Interlocked.Increment(ref detailGeneration);}
 /// <summary>
 /// The disposed flag makes repeated calls no-ops, and it is set before DetachRefresh so that
 /// method also tears down the loop.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;DetachRefresh();access.Changed-=AccessChanged;Cancel();GC.SuppressFinalize(this);}
 /// <summary>
 /// Remembers the window it subscribed to, so DetachRefresh unsubscribes from that same window even
 /// if Window later changes.
 /// </summary>
 private void AttachRefresh()
 {
  if(refreshAttached || disposed || Window is null)return;
  refreshAttached=true;refreshWindow=Window;windowActive=true;ShiftRefreshSession.Attached=true;ShiftRefreshSession.Revalidated=false;
  refreshWindow.Activated+=RefreshActivated;refreshWindow.Deactivated+=RefreshDeactivated;refreshWindow.Stopped+=RefreshDeactivated;
  ShiftRefreshSession.MutationCompleted+=OwnMutation;notificationButton.Clicked+=OpenNotifications;
  refreshLoop.SetActiveAsync(true);
 }
 private void DetachRefresh()
 {
  // Even when never attached, disposal still cancels the lifetime and starts an unawaited
  // DisposeAsync of the loop.
  if(!refreshAttached){if(disposed){refreshLifetime.Cancel();_=refreshLoop.DisposeAsync();}return;}refreshAttached=false;windowActive=false;
  if(refreshWindow is not null){refreshWindow.Activated-=RefreshActivated;refreshWindow.Deactivated-=RefreshDeactivated;refreshWindow.Stopped-=RefreshDeactivated;}
  ShiftRefreshSession.MutationCompleted-=OwnMutation;notificationButton.Clicked-=OpenNotifications;
  ShiftRefreshSession.Revalidated=false;
  ShiftRefreshSession.Attached=false;
  refreshLoop.SetActiveAsync(false);
  if(disposed){refreshLifetime.Cancel();_=refreshLoop.DisposeAsync();}
 }
 /// <summary>
 /// Any activation forces a new revalidation before writes count as current again.
 /// </summary>
 private async void RefreshActivated(object? sender,EventArgs e)
 {
  windowActive=true;ShiftRefreshSession.Revalidated=false;await refreshLoop.SetActiveAsync(true);
 }
 private async void RefreshDeactivated(object? sender,EventArgs e)
 {
  windowActive=false;ShiftRefreshSession.Revalidated=false;await refreshLoop.SetActiveAsync(false);
 }
 /// <summary>
 /// A mutation completed elsewhere in the session triggers an immediate refresh, but only while the
 /// window is active.
 /// </summary>
 private async void OwnMutation(){if(windowActive && !disposed)await RefreshNowAsync();}
 private async Task RefreshNowAsync()
 {
  if(disposed || !windowActive)return;
  // All failures are swallowed here; failed passes are reported through RefreshFailed instead.
  try{await refreshLoop.RetryAsync();}catch(OperationCanceledException){}catch{}
 }
 /// <summary>
 /// May be called off the UI thread, so the UI update is marshalled to the main thread. Writing
 /// stays disabled until an incremental pass succeeds and calls SetWriteEnabled(true).
 /// </summary>
 private void RefreshFailed(Exception error)
 {
  ShiftRefreshSession.Revalidated=false;
  MainThread.BeginInvokeOnMainThread(() =>
  {
   if(disposed)return;
   status.Text="Verbindung unterbrochen. Schreiben bis zur automatischen Revalidierung gesperrt.";
   SetWriteEnabled(false);
  });
 }
 /// <summary>
 /// Only rail buttons carrying one of these automation ids are toggled, along with the add button.
 /// </summary>
 private void SetWriteEnabled(bool enabled)
 {
  add.IsEnabled=enabled;
  foreach(var button in rail.Children.OfType<Button>())
   if(button.AutomationId is "ShiftPlanning_Edit" or "ShiftPlanning_EditAssignments" or "ShiftPlanning_Cancel" or "ShiftPlanning_EditSeries" or "ShiftPlanning_ExtendSeries" or "ShiftPlanning_DeactivateSeries")
    button.IsEnabled=enabled;
 }
 /// <summary>
 /// Throws OperationCanceledException when disposed, inactive or signed out, so these cases count
 /// as cancellation rather than failure. Pages are read until HasMore is false or at least 1000
 /// hints are collected. Any remainder is fetched on the next pass from the saved cursor.
 /// </summary>
 private async Task RefreshIncrementalAsync(CancellationToken ct)
 {
  ct.ThrowIfCancellationRequested();if(disposed || !windowActive || !SessionState.IsAuthenticated)throw new OperationCanceledException(ct);
  var cursor=changeCursor;var hints=new List<ShiftChangeHint>();ShiftChangePage page;
  try
  {
   // A do-while ensures page is assigned at least once before use below.
   do{page=await api.GetChangesAsync(cursor,ct);hints.AddRange(page.Changes);cursor=page.NextCursor;}while(page.HasMore && hints.Count<1000);
  }catch(ShiftPlanningApiException x) when(x.StatusCode==System.Net.HttpStatusCode.Conflict && x.ReasonCode=="change_cursor_reset_required")
  {
   // Generationsbruch: Cursor löschen und Baseline neu lesen.
   changeCursor=null;ShiftRefreshSession.Revalidated=false;await InitializeAsync();throw;
  }
  ct.ThrowIfCancellationRequested();
  // A changed access stamp reloads permissions before the read checks below.
  if(accessStamp is not null && accessStamp!=page.AccessStamp){await access.RefreshAsync(ct);ct.ThrowIfCancellationRequested();}
  if(!access.CanAccess("firedb.shiftplanning.read") && !access.CanAccess("firedb.shiftplanning.own.read"))throw new UnauthorizedAccessException();
  var counts=await api.GetUnreadCountAsync(ct);var (from,to)=Range();var inbox=await api.GetInboxCountsAsync(from,to,ct);ct.ThrowIfCancellationRequested();
  var currentCalendar=(calendars.SelectedItem as ShiftCalendarSummary)?.CalendarId;
  // Hints without a calendar id apply to every calendar.
  var relevant=hints.Where(h=>!h.CalendarId.HasValue || h.CalendarId==currentCalendar).ToList();
  // While a modal is open, reloads are deferred. The pending flags are OR-ed, so deferred work
  // survives until a later pass without a modal.
  var modal=Page?.Navigation.ModalStack.Count>0;
  pendingPlanner|=relevant.Any(h=>h.ReadModels.Any(m=>m is "planner" or "own_shifts" or "staffing" or "catalog"));
  pendingDetail|=relevant.Any(h=>h.ReadModels.Contains("detail") || h.OccurrenceId==selectedDetailId);
  if(!modal && pendingPlanner)
  {
   await LoadAsync();ct.ThrowIfCancellationRequested();
   // A reload that ends in any other state fails the pass, so the cursor is not advanced.
   if(viewModel.State is not ("Loaded" or "Empty"))throw new HttpRequestException("Read model not revalidated");
   pendingPlanner=false;
  }
  if(!modal && pendingDetail)
  {
   // When no detail is selected, the flag is simply cleared.
   if(selectedDetailId is Guid id){if(!await ShowDetailAsync(id))throw new HttpRequestException("Detail not revalidated");ct.ThrowIfCancellationRequested();}
   pendingDetail=false;
  }
  // Inbox counts that are null fall back to plain labels without a number.
  notificationButton.Text=$"Hinweise ({counts.Count})";exchanges.Text=inbox.ExchangeApproval is int releases?$"Anfragen · Freigaben {releases}":"Meine Anfragen";absences.Text=inbox.AvailabilityConflicts is int conflicts?$"Abwesenheiten · Konflikte {conflicts}":"Abwesenheiten / Ersatzbedarf";timeAdmin.Text=inbox.SubmittedTimes is int times?$"Dienstzeiten freigeben ({times})":"Dienstzeiten freigeben";
  // Cursor wird erst nach vollständigem Read-Model-Consume fortgeschrieben; sonst wären Events nicht erneut prüfbar.
  changeCursor=cursor;accessStamp=page.AccessStamp;ShiftRefreshSession.Revalidated=true;SetWriteEnabled(true);ShiftRefreshSession.Invalidate(hints.SelectMany(h=>h.ReadModels).Append("notifications").Distinct().ToArray());
 }
 /// <summary>
 /// The notificationOpen flag blocks a second modal. It is reset when the page closes or when
 /// pushing it fails.
 /// </summary>
 private async void OpenNotifications(object? sender,EventArgs e)
 {
  if(notificationOpen || disposed || Page is null)return;
  notificationOpen=true;
  try
  {
   var page=new ShiftNotificationsPage(api,access,RefreshChangeHintAsync);
   page.Closed+=(_,_)=>notificationOpen=false;
   await Page.Navigation.PushModalAsync(page);
  }catch{notificationOpen=false;}
 }
 /// <summary>
 /// Runs the incremental pass on the main thread because it reads and changes UI elements.
 /// </summary>
 private Task RefreshWorkAsync(CancellationToken ct)=>MainThread.InvokeOnMainThreadAsync(()=>RefreshIncrementalAsync(ct));
 /// <summary>
 /// A stopped window cancels running loads and detaches the refresh loop.
 /// </summary>
 private void OnWindowStopped(object? sender,EventArgs e){Cancel();DetachRefresh();}
 private async Task RefreshVisibleAsync(){await LoadAsync();}
}
