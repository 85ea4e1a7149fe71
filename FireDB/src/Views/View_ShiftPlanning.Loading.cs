/*
 * Loads shift calendars and their occurrences through the planning API and draws them into the
 * planner grid as a week timetable, a month grid or a year of month buttons. Wire routes picker
 * and button events either to InitializeAsync, which reloads the calendar list and then the data,
 * or to LoadAsync, which reloads types and occurrences for the selected calendar. Both methods
 * call Cancel, store a fresh token source in cts and check its token after every await, so a reply
 * to a superseded request is dropped. The suppress flags mute picker events while code refills a
 * picker. Together, anchor and mode decide which period Range fetches and the Render methods draw.
 */
namespace FireDB.Views;
using FireDB.Services;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared;
using FireDB.Shared.ShiftPlanning;
using FireDB.ViewModels;
using System.Collections;
public sealed partial class View_ShiftPlanning : ContentView, IDisposable
{
 void Wire(){
 // InitializeAsync sets suppressCalendarReload while it swaps the picker's items, so that refill
 // does not trigger a second load here.
 calendars.SelectedIndexChanged += async (_,_) => { if (!suppressCalendarReload) await LoadAsync(); };
 // The permission is checked again on click, not only through IsEnabled. Changing scope reloads
 // the calendars because the calendar list depends on own.
 all.Clicked += async (_,_) => { if (!access.CanAccess("firedb.shiftplanning.read")) return; own=false; await InitializeAsync(); };
 mine.Clicked += async (_,_) => { if (!access.CanAccess("firedb.shiftplanning.own.read")) return; own=true; await InitializeAsync(); };
 weekMode.Clicked += async (_,_) => { mode=FireDB.ViewModels.ShiftPlanningPeriodMode.Week; await LoadAsync(); };
 monthMode.Clicked += async (_,_) => { mode=FireDB.ViewModels.ShiftPlanningPeriodMode.Month; await LoadAsync(); };
 yearMode.Clicked += async (_,_) => { mode=FireDB.ViewModels.ShiftPlanningPeriodMode.Year; await LoadAsync(); };
 add.Clicked += async (_,_) => await EditOccurrenceAsync(null);
  retry.Clicked += async (_,_) => await RefreshNowAsync();
  // Index 0 means no filter. LoadAsync sends the selected text as the status only when the index
  // is above 0.
  statusFilter.ItemsSource = new[] { "Alle Status", "draft", "published", "cancelled" }; statusFilter.SelectedIndex = 0;
 statusFilter.SelectedIndexChanged += async (_,_) => { if (!suppressFilterReload) await LoadAsync(); };
 typeFilter.SelectedIndexChanged += async (_,_) => { if (!suppressFilterReload) await LoadAsync(); };
 access.Changed += AccessChanged;
 }
 async Task InitializeAsync(){
 SetState("Loading","Kalender werden geladen …");
 try {
  // The selected calendar's id is read before ItemsSource is replaced, so that the same calendar
  // can be selected again afterwards.
  Cancel(); var c=new CancellationTokenSource(); cts=c; var token=c.Token; var selectedCalendarId=(calendars.SelectedItem as ShiftCalendarSummary)?.CalendarId;
  NormalizeScope(); UpdateActiveButtons();
  var canAll=access.CanAccess("firedb.shiftplanning.read"); all.IsEnabled=canAll;
  mine.IsEnabled=access.CanAccess("firedb.shiftplanning.own.read");
  var cs=await api.GetCalendarsAsync(own,token); token.ThrowIfCancellationRequested();
  var active=cs.Where(x=>x.IsActive).ToList(); suppressCalendarReload=true;
  calendars.ItemsSource=active; calendars.ItemDisplayBinding=new Binding(nameof(ShiftCalendarSummary.Name));
  // If the previously selected calendar is missing, FindIndex returns -1 and Math.Max picks index
  // 0. An empty list gets -1, which means no selection.
  var selectedIndex = selectedCalendarId == null ? -1 : active.FindIndex(x=>x.CalendarId==selectedCalendarId);
  calendars.SelectedIndex=active.Count==0?-1:Math.Max(0,selectedIndex); suppressCalendarReload=false;
  add.IsVisible = access.CanAccess("firedb.shiftplanning.manage");
  // LoadAsync is called explicitly because the picker event was muted while the selection was set.
  if(active.Count>0) await LoadAsync(); else { types=Array.Empty<ShiftTypeSummary>(); occurrences=Array.Empty<ShiftOccurrenceSummary>(); mode=FireDB.ViewModels.ShiftPlanningPeriodMode.Week; RenderWeek(Range().Start); SetState("Empty","Noch kein Kalender vorhanden."); EmptyRail(); }
  // LoadAsync replaces cts, so the exchange prompt is tied to the newest token. The local token is
  // the fallback.
  var exchangeToken=cts?.Token ?? token;
  if(!exchangeToken.IsCancellationRequested) await PromptIncomingExchangeAsync(exchangeToken);
 } catch(OperationCanceledException){} catch(ShiftPlanningApiException ex){ShowError(ex); } catch(HttpRequestException){ SetState("Offline","Netzwerk nicht erreichbar. Erneut versuchen."); }
 }
 async Task LoadAsync(){
 // With no calendar selected, the data is cleared and an empty frame is still drawn for the
 // current mode, so the grid and the range label match the mode.
 if(calendars.SelectedItem is not ShiftCalendarSummary calendar){ occurrences=Array.Empty<ShiftOccurrenceSummary>(); types=Array.Empty<ShiftTypeSummary>(); if(mode==FireDB.ViewModels.ShiftPlanningPeriodMode.Year) RenderEmptyYear(CalendarLocal(anchor).Year); else { var firstEmpty=Range().Start; if(mode==FireDB.ViewModels.ShiftPlanningPeriodMode.Month)RenderMonth(firstEmpty); else RenderWeek(firstEmpty);} UpdateActiveButtons(); SetState("Empty","Noch kein Kalender vorhanden."); EmptyRail(); return;}
 Cancel(); var c=new CancellationTokenSource(); cts=c; var token=c.Token; SetState("Loading","Schichten werden geladen …");
 try {
  types=await api.GetTypesAsync(calendar.CalendarId,own,token); token.ThrowIfCancellationRequested();
  // The previous type name is restored by text. If that type no longer exists, IndexOf returns -1
  // and Math.Max falls back to "Alle Typen".
  var previousType=typeFilter.SelectedItem?.ToString(); suppressFilterReload=true; typeFilter.ItemsSource=new[]{"Alle Typen"}.Concat(types.Select(x=>x.Name)).ToList(); typeFilter.SelectedIndex=Math.Max(0,((IList<string>)typeFilter.ItemsSource).IndexOf(previousType ?? "Alle Typen")); suppressFilterReload=false;
  // Year mode draws from the year summary and returns early. It does not touch occurrences.
  if(mode==FireDB.ViewModels.ShiftPlanningPeriodMode.Year){ var summary=await api.GetYearSummaryAsync(calendar.CalendarId,CalendarLocal(anchor).Year,own,token); token.ThrowIfCancellationRequested(); RenderYear(summary); SetState("Loaded",string.Empty); EmptyRail(); return; }
  // Range is half-open from start to end. A week starts on Monday: for a Sunday, DayOfWeek 0 gives
  // (0+6)%7 = 6 days back. A month runs from the 1st to the 1st of the next month.
  var (start,end)=Range(); var status=statusFilter.SelectedIndex>0?statusFilter.SelectedItem?.ToString():null;
  // The picker index is one higher than the types index because of the leading "Alle Typen" entry.
  // The bounds check keeps a stale index out of range.
  Guid? typeId=typeFilter.SelectedIndex>0&&typeFilter.SelectedIndex-1<types.Count?types[typeFilter.SelectedIndex-1].ShiftTypeId:null;
  occurrences=await api.GetPlannerAsync(calendar.CalendarId,start,end,own,status,typeId,null,token); token.ThrowIfCancellationRequested();
  if(mode==FireDB.ViewModels.ShiftPlanningPeriodMode.Week)RenderWeek(start); else RenderMonth(start);
  UpdateActiveButtons(); SetState(occurrences.Count==0?"Empty":"Loaded",occurrences.Count==0?"Keine Schichten in diesem Zeitraum.":string.Empty); EmptyRail();
 } catch(OperationCanceledException){} catch(ShiftPlanningApiException ex){ShowError(ex);} catch(HttpRequestException){SetState("Offline","Netzwerkfehler. Suche und Zeitraum bleiben erhalten.");}
 }
 (DateTimeOffset Start,DateTimeOffset End) Range(){var date=CalendarLocal(anchor).Date;if(mode==FireDB.ViewModels.ShiftPlanningPeriodMode.Week){var first=date.AddDays(-(((int)date.DayOfWeek+6)%7));return(CalendarUtc(first),CalendarUtc(first.AddDays(7)));}var first2=new DateTime(date.Year,date.Month,1);return(CalendarUtc(first2),CalendarUtc(first2.AddMonths(1)));}
 /// <summary>
 /// Builds a 58-pixel time column plus seven day columns. Row 0 is the header and rows 1–48 are
 /// half-hour slots.
 /// </summary>
 void RenderWeek(DateTimeOffset start){
 planner.Clear();planner.RowDefinitions.Clear();planner.ColumnDefinitions.Clear();
 planner.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(58)));
 for (int i=0;i<7;i++) planner.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
 planner.RowDefinitions.Add(new RowDefinition(new GridLength(48)));
 for (int hourRow=0;hourRow<48;hourRow++) planner.RowDefinitions.Add(new RowDefinition(GridLength.Star));
 planner.Add(Text("Zeit",true),0,0);
 for (int i=0;i<7;i++){var day=CalendarLocal(start).Date.AddDays(i);var label=Text(day.ToString("ddd\ndd.MM.",System.Globalization.CultureInfo.CurrentCulture),true);if(day==DateTime.Today)label.SetDynamicResource(Label.TextColorProperty,"TagesleuchtRot");planner.Add(label,i+1,0);}
 // Each hour label spans two half-hour rows, for example hour 9 starts at row 19.
 for (int hour=0;hour<24;hour++){var time=Text($"{hour:00}:00",false);time.FontSize=10;planner.Add(time,0,hour*2+1);Grid.SetRowSpan(time,2);}
 for(int dayIndex=0; dayIndex<7; dayIndex++)
  for(int hour=0; hour<24; hour++){
  var localSlot = CalendarLocal(start).Date.AddDays(dayIndex).AddHours(hour);
  // A nearly transparent button fills each free hour. Clicking it moves anchor to that slot and
  // opens the editor with null to create a new shift.
  var free = Button("＋", $"ShiftPlanning_Free_{localSlot:yyyyMMdd_HHmm}"); free.HeightRequest = -1; free.VerticalOptions = LayoutOptions.Fill; free.Opacity = .08;
  free.Clicked += async (_,_) => { anchor = CalendarUtc(localSlot); await EditOccurrenceAsync(null); };
  SemanticProperties.SetDescription(free, $"Freie Kalenderfläche {localSlot:g}, Schicht anlegen");
  planner.Add(free, dayIndex+1, hour*2+1); Grid.SetRowSpan(free,2);
  }
 // Keeps, per day, the end time of each parallel lane. An occurrence reuses the first lane that
 // has ended by its start, otherwise it opens a new lane. Example: 08–12 takes lane 0, 10–14 takes
 // lane 1, and 12–16 takes lane 0 again.
 var laneEnds=new Dictionary<int,List<DateTimeOffset>>();
 foreach(var item in occurrences){
  // Only occurrences that start inside the shown week are drawn, even if an earlier one runs into
  // it.
  var local=CalendarLocal(item.StartsAtUtc);var dayIndex=(local.Date-CalendarLocal(start).Date).Days;if(dayIndex<0||dayIndex>6)continue;
  // Example: a start at 13:45 gives row 13*2+1+1 = 28, and 90 minutes gives 3 rows. 49-row keeps
  // the span from running past row 48.
  int row=Math.Clamp(local.Hour*2+local.Minute/30+1,1,48);int rows=Math.Clamp((int)Math.Ceiling((item.EndsAtUtc-item.StartsAtUtc).TotalMinutes/30),1,49-row);
  if(!laneEnds.TryGetValue(dayIndex,out var ends))laneEnds[dayIndex]=ends=new List<DateTimeOffset>();
  var lane=ends.FindIndex(x=>x<=item.StartsAtUtc); if(lane<0){lane=ends.Count;ends.Add(item.EndsAtUtc);} else ends[lane]=item.EndsAtUtc;
  // Each lane is indented by 14 pixels and drawn above the previous lane.
  var button=EventButton(item);button.Margin=new Thickness(lane*14,1,0,1);button.ZIndex=lane+1;
  SemanticProperties.SetDescription(button,$"{item.Title}, Parallelspur {lane+1}, {CalendarLocal(item.StartsAtUtc):g} bis {CalendarLocal(item.EndsAtUtc):t}");
  planner.Add(button,dayIndex+1,row);Grid.SetRowSpan(button,rows);
  }
 range.Text=$"{CalendarLocal(start):dd. MMM} – {CalendarLocal(start).AddDays(6):dd. MMM yyyy}";
 }
 void RenderMonth(DateTimeOffset first){
 planner.Clear();planner.RowDefinitions.Clear();planner.ColumnDefinitions.Clear();
 for(int c=0;c<7;c++)planner.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
 for(int r=0;r<7;r++)planner.RowDefinitions.Add(new RowDefinition(r==0?new GridLength(38):new GridLength(118)));
 // AbbreviatedDayNames begins with Sunday, so (i+1)%7 puts Monday first, matching the Monday-based
 // offset.
 for(int i=0;i<7;i++)planner.Add(Text(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[(i+1)%7],true),i,0);
 // offset is the Monday-based column of the month's first day. The days themselves come from
 // anchor's month.
 var offset=(((int)CalendarLocal(first).DayOfWeek)+6)%7;var monthDate=CalendarLocal(anchor);
 for(int day=1; day<=DateTime.DaysInMonth(monthDate.Year,monthDate.Month); day++){
 var date=new DateTime(monthDate.Year,monthDate.Month,day);var dayStartUtc=CalendarUtc(date);var dayEndUtc=CalendarUtc(date.AddDays(1));
 // The overlap test also catches shifts that span several days, not only those that start on this
 // day.
 var eventsForDay=occurrences.Where(x=>x.StartsAtUtc<dayEndUtc && x.EndsAtUtc>dayStartUtc).ToList();
 var stack=new VerticalStackLayout{Spacing=3};
 var title=Button(day.ToString(System.Globalization.CultureInfo.InvariantCulture),$"ShiftPlanning_Day_{date:yyyyMMdd}");title.HeightRequest=24;title.MinimumHeightRequest=24;title.Padding=new Thickness(5,1);title.HorizontalOptions=LayoutOptions.Fill;
 // Tapping a day number switches to the week view containing that day.
 title.Clicked += async (_,_)=>{anchor=date;mode=FireDB.ViewModels.ShiftPlanningPeriodMode.Week;await LoadAsync();};stack.Add(title);
 foreach(var item in eventsForDay.Take(3)){
 // "←" marks a shift carried over from an earlier day, "→" one that continues past this day.
 var startsHere=CalendarLocal(item.StartsAtUtc).Date==date;var continuesHere=item.EndsAtUtc>dayEndUtc;
 var eventButton=Button((startsHere?CalendarLocal(item.StartsAtUtc).ToString("HH:mm"):"←")+" "+item.Title+(continuesHere?" →":string.Empty),$"ShiftPlanning_MonthEvent_{item.OccurrenceId}_{date:yyyyMMdd}");eventButton.HeightRequest=24;eventButton.MinimumHeightRequest=24;eventButton.Padding=new Thickness(4,1);eventButton.FontSize=10;eventButton.HorizontalOptions=LayoutOptions.Fill;
 ApplyShiftTypeColor(eventButton,item.ShiftTypeColor);eventButton.Clicked+=async (_,_)=>await ShowDetailAsync(item.OccurrenceId);stack.Add(eventButton);
  }
  // At most three shifts fit in a cell. The rest are only counted.
  if(eventsForDay.Count>3)stack.Add(new Label{Text=$"+{eventsForDay.Count-3} weitere",FontSize=10,Margin=new Thickness(4,0)});
  // Example: if the month starts on a Wednesday (offset 2), day 1 goes to column 2 of row 1 and
  // day 6 goes to (2+5)%7 = column 0 of row 2.
  var cell=new Border { Padding=3, Content=stack }; cell.SetDynamicResource(VisualElement.BackgroundColorProperty,"FullscreenSurfaceBackground"); cell.SetDynamicResource(Border.StrokeProperty,"FullscreenSurfaceBorder"); planner.Add(cell,(offset+day-1)%7,1+((offset+day-1)/7));
 }
 range.Text=monthDate.ToString("MMMM yyyy",System.Globalization.CultureInfo.CurrentCulture);
 }
 /// <summary>
 /// Draws twelve month buttons in a 4×3 grid with no data. Tapping one switches to month mode for
 /// that month and reloads.
 /// </summary>
 void RenderEmptyYear(int year){planner.Clear();planner.RowDefinitions.Clear();planner.ColumnDefinitions.Clear();for(int c=0;c<4;c++)planner.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));for(int r=0;r<3;r++)planner.RowDefinitions.Add(new RowDefinition(new GridLength(150)));for(int m=1;m<=12;m++){int selectedMonth=m;var b=Button(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(m),$"ShiftPlanning_Month_{m}");b.HeightRequest=-1;b.HorizontalOptions=LayoutOptions.Fill;b.VerticalOptions=LayoutOptions.Fill;b.Clicked+=async (_,_)=>{anchor=CalendarUtc(new DateTime(year,selectedMonth,1));mode=FireDB.ViewModels.ShiftPlanningPeriodMode.Month;await LoadAsync();};planner.Add(b,(m-1)%4,(m-1)/4);}range.Text=year.ToString(System.Globalization.CultureInfo.InvariantCulture);}
}
