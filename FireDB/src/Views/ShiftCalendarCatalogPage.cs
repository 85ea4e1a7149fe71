/*
 * Shows a two-pane page in which shift calendars can be listed, created, edited and deactivated.
 * Loading, saving and deactivating run through RunAsync, which lets only one action run at a time
 * and turns errors into alerts. Each change of the selected calendar or mode rebuilds the list and
 * editor panes from the fields calendars, stations, selected and creating. All API calls share the
 * page's cancellation token, which is cancelled once the page leaves the modal stack.
 */
using FireDB.Services;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.ShiftPlanning;
using FireDB.ViewModels;
namespace FireDB.Views;

public sealed class ShiftCalendarCatalogPage : ContentPage
{
    /// <summary>
    /// The lifetime token is passed to every API call; once it is cancelled, RunAsync refuses new
    /// actions.
    /// </summary>
    private readonly IShiftPlanningApiClient api; private readonly IAccessContextService access; private readonly CancellationTokenSource lifetime=new();
    private readonly VerticalStackLayout list=new() { Spacing=8 }; private readonly VerticalStackLayout editor=new() { Spacing=10 };
    private readonly Label message=new(){ FontSize=13, TextColor=Color.FromArgb("#475569")}; private IReadOnlyList<ShiftCalendarSummary> calendars=[];
    private IReadOnlyList<ShiftPlanningStationSummary> stations=[];
    /// <summary>
    /// selected is the calendar in the editor; creating overrides it, so the editor shows an empty
    /// form and no list row is highlighted.
    /// </summary>
    private ShiftCalendarSummary? selected; private bool creating, busy;
    private Label? countLabel;
    public ShiftCalendarCatalogPage(IShiftPlanningApiClient api, IAccessContextService access)
    {
        this.api=api; this.access=access; Title="Kalender"; BackgroundColor=Color.FromArgb("#F3F6F9");
        // Render runs before any data arrives, so the page first shows an empty list with a count
        // of 0; Loaded then fetches the data.
        Loaded += async(_,_)=> await LoadAsync(); access.Changed+=AccessChanged; Render();
    }
    private Label Text(string value,double size=13,bool bold=false,string color="#1E293B")
        => new(){Text=value,FontSize=size,FontAttributes=bold?FontAttributes.Bold:FontAttributes.None,TextColor=Color.FromArgb(color)};
    private Button Action(string label,string id,Func<Task> action,bool primary=false,bool danger=false)
    {
        var b=new Button{Text=label,AutomationId=id,HeightRequest=42,Padding=new Thickness(14,5),CornerRadius=8,BorderWidth=1,FontAttributes=FontAttributes.Bold,BackgroundColor=Color.FromArgb(primary?"#E8172F":danger?"#FFF1F2":"#FFFFFF"),BorderColor=Color.FromArgb(danger||primary?"#E8172F":"#CBD5E1"),TextColor=Color.FromArgb(primary?"#FFFFFF":danger?"#E8172F":"#1E293B")};
        // Every button goes through RunAsync, so a click made while another action is still
        // running is ignored.
        b.Clicked+=async(_,_)=> await RunAsync(action); return b;
    }
    private Border Card(View content,bool active=false)=>new(){Content=content,Padding=14,StrokeThickness=active?2:1,Stroke=Color.FromArgb(active?"#E8172F":"#D7E0E8"),BackgroundColor=Color.FromArgb(active?"#FFF1F2":"#FFFFFF")};
    private void Render()
    {
        var h=new Grid{Padding=new Thickness(24,18,24,12),ColumnDefinitions={new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Auto)}};
        h.Add(new VerticalStackLayout{Spacing=2,Children={Text("Kalender",26,true),Text("Schichtkalender anlegen, bearbeiten und deaktivieren.",14,false,"#64748B")}},0,0);
        h.Add(Action("＋  Neuer Kalender","ShiftCalendars_Create",StartCreateAsync,true),1,0);
        countLabel=Text($"Verfügbare Kalender · {calendars.Count}",18,true);
        var left=new VerticalStackLayout{Padding=16,Spacing=10,Children={countLabel,list}};
        var body=new Grid{Padding=new Thickness(24,0,24,18),ColumnSpacing=16,ColumnDefinitions={new ColumnDefinition(new GridLength(.36,GridUnitType.Star)),new ColumnDefinition(new GridLength(.64,GridUnitType.Star))}};
        body.Add(Card(new ScrollView{Content=left}),0,0); body.Add(Card(new ScrollView{Content=editor}),1,0);
        var layout=new Grid{RowDefinitions={new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Star),new RowDefinition(GridLength.Auto)}};
        layout.Add(h,0,0); layout.Add(body,0,1);
        message.Margin=new Thickness(24,0,24,10); layout.Add(message,0,2);
        Content=ShiftPlanningChrome.Wrap(layout,ShiftPlanningChrome.Section.Calendars,new ShiftPlanningChrome.NavigationActions(ReturnToPlannerAsync));RenderList(); RenderEditor();
    }
    private void RenderList()
    {
        // The count label is built once in Render and only its text is updated here, because the
        // list pane itself is not rebuilt.
        if(countLabel is not null)countLabel.Text=$"Verfügbare Kalender · {calendars.Count}";
        list.Clear(); if(calendars.Count==0){list.Add(Text("Noch kein Kalender vorhanden.",13,false,"#64748B"));return;}
        // Active calendars come first, then each group is sorted by name: inactive B, active C and
        // active A are shown as A, C, B.
        foreach(var item in calendars.OrderByDescending(x=>x.IsActive).ThenBy(x=>x.Name))
        {
            var grid=new Grid{ColumnDefinitions={new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Auto)}};
            grid.Add(new VerticalStackLayout{Spacing=2,Children={Text(item.Name,14,true),Text($"{item.TimeZone} · {(item.IsActive?"Aktiv":"Inaktiv")}",11,false,item.IsActive?"#15803D":"#64748B")}},0,0);
            grid.Add(Text("›",20,true,"#64748B"),1,0);
            var row=Card(grid,selected?.CalendarId==item.CalendarId&&!creating);
            var tap=new TapGestureRecognizer();
            // Each handler captures its own item; tapping a row leaves create mode and redraws
            // both panes.
            tap.Tapped+=(_,_)=>{selected=item;creating=false;RenderList();RenderEditor();};
            row.GestureRecognizers.Add(tap);
            list.Add(row);
        }
    }
    private void RenderEditor()
    {
        editor.Clear(); editor.Padding=18;
        // With nothing selected and no create mode, only a prompt is shown and no form is built.
        if(selected is null && !creating){editor.Add(Text("Kalender bearbeiten",21,true));editor.Add(Text("Wählen Sie links einen Kalender aus oder legen Sie einen neuen an.",13,false,"#64748B"));return;}
        var current=creating?null:selected;
        editor.Add(Text(current is null?"Neuen Kalender anlegen":"Kalender bearbeiten",21,true));
        var station=new Picker{AutomationId="ShiftCalendars_Station",Title="Ortswehr/Wache auswählen",HeightRequest=44,ItemsSource=stations.ToList(),ItemDisplayBinding=new Binding(nameof(ShiftPlanningStationSummary.Name))};
        // Station ids are strings and are matched by parsing them as int; an id that does not
        // parse never matches, so the picker stays empty.
        if(current is not null)station.SelectedItem=stations.FirstOrDefault(x=>int.TryParse(x.OrtswehrId,out var id)&&id==current.OrtswehrId);
        editor.Add(Text("Ortswehr/Wache *",12,true)); editor.Add(station);
        // The entries are created again on every RenderEditor call, so any unsaved input is lost
        // whenever the editor is redrawn.
        var name=Field("Bezeichnung *","ShiftCalendars_Name",current?.Name); var description=Field("Beschreibung","ShiftCalendars_Description",current?.Description);
        var zone=Field("Zeitzone *","ShiftCalendars_TimeZone",current?.TimeZone??"Europe/Berlin"); var color=Field("Farbe (Hex)","ShiftCalendars_Color",current?.Color??"#DBEAFE");
        if(current is not null) editor.Add(Text("Status: "+(current.IsActive?"Aktiv":"Inaktiv"),13,true,current.IsActive?"#15803D":"#64748B"));
        var actions=new HorizontalStackLayout{Spacing=10,HorizontalOptions=LayoutOptions.End};
        if(current?.IsActive==true)actions.Add(Action("Kalender deaktivieren","ShiftCalendars_Deactivate",()=>DeactivateAsync(current),false,true));
        actions.Add(Action("Verwerfen","ShiftCalendars_Discard",DiscardAsync));
        actions.Add(Action(current is null?"Kalender anlegen":"Änderungen speichern","ShiftCalendars_Save",async()=>{
            // Save needs a station whose id parses as an int, as well as a name and a time zone
            // that are not blank; otherwise it shows an alert and sends nothing.
            if(station.SelectedItem is not ShiftPlanningStationSummary w || !int.TryParse(w.OrtswehrId,out var stationId)){await DisplayAlert("Kalender","Wählen Sie eine Ortswehr oder Wache aus.","OK");return;}
            if(string.IsNullOrWhiteSpace(name.Text)||string.IsNullOrWhiteSpace(zone.Text)){await DisplayAlert("Kalender","Bezeichnung und Zeitzone sind erforderlich.","OK");return;}
            // A blank description or colour is sent as null instead of an empty string.
            var payload=new ShiftCalendarWrite(stationId,name.Text.Trim(),Empty(description.Text),zone.Text.Trim(),Empty(color.Text),null);
            // An update sends the Version the calendar was loaded with; a create sends no version.
            selected=current is null? await api.CreateCalendarAsync(payload,lifetime.Token):await api.UpdateCalendarAsync(current.CalendarId,payload,current.Version,lifetime.Token);
            // The page reloads and selects the saved calendar again by its id, so the list shows
            // the values the server returned.
            creating=false; await LoadCoreAsync(selected.CalendarId); message.Text="Änderungen wurden gespeichert.";
        },true));
        editor.Add(actions);
    }
    private Entry Field(string label,string id,string? value){editor.Add(Text(label,12,true));var e=new Entry{Text=value??"",AutomationId=id,HeightRequest=44};editor.Add(e);return e;}
    /// <summary>
    /// Turns a blank or whitespace-only value into null and trims any other value.
    /// </summary>
    private static string? Empty(string? value)=>string.IsNullOrWhiteSpace(value)?null:value.Trim();
    /// <summary>
    /// Without the manage permission the page closes at once and loads no data.
    /// </summary>
    private async Task LoadAsync(){if(!access.CanAccess("firedb.shiftplanning.manage")){await ReturnToPlannerAsync();return;}await RunAsync(()=>LoadCoreAsync());}
    private async Task LoadCoreAsync(Guid? selectId=null)
    {
        // Both requests start before either is awaited, so they run at the same time.
        var calendarsTask=api.GetCalendarsAsync(false,lifetime.Token); var stationsTask=api.GetStationsAsync(lifetime.Token);
        await Task.WhenAll(calendarsTask,stationsTask); calendars=await calendarsTask; stations=await stationsTask;
        // With selectId, the matching calendar is chosen, or null if it is gone. Without it, the
        // first active calendar is chosen, then the first calendar of any kind, and null if the
        // list is empty.
        selected=selectId.HasValue? calendars.FirstOrDefault(x=>x.CalendarId==selectId.Value) : calendars.FirstOrDefault(x=>x.IsActive)??calendars.FirstOrDefault();
        RenderList();RenderEditor();
    }
    private Task StartCreateAsync(){creating=true;selected=null;RenderList();RenderEditor();return Task.CompletedTask;}
    /// <summary>
    /// Keeps the same calendar if it is still in the list; in create mode selected is null, so this
    /// falls back to the first calendar in API order.
    /// </summary>
    private Task DiscardAsync(){creating=false;selected=calendars.FirstOrDefault(x=>x.CalendarId==selected?.CalendarId)??calendars.FirstOrDefault();RenderList();RenderEditor();return Task.CompletedTask;}
    private async Task DeactivateAsync(ShiftCalendarSummary item)
    {
        // Nothing is sent unless the user confirms the dialog.
        if(!await DisplayAlert("Kalender deaktivieren",item.Name+" wirklich deaktivieren?","Deaktivieren","Abbrechen"))return;
        // Reloading without an id selects the first active calendar, so the calendar just
        // deactivated is usually no longer shown.
        await api.DeactivateCalendarAsync(item.CalendarId,item.Version,lifetime.Token); await LoadCoreAsync(); message.Text="Der Kalender wurde deaktiviert.";
    }
    private async Task RunAsync(Func<Task> action)
    {
        if(busy||lifetime.IsCancellationRequested)return;busy=true;
        // Cancellation is swallowed without an alert, because it happens when the page closes. API
        // errors show their ReasonCode, and any other error shows its message. busy is always
        // reset.
        try{await action();}catch(OperationCanceledException){}catch(Shared.ShiftPlanning.ShiftPlanningApiException ex){await DisplayAlert("Kalender","Die Aktion konnte nicht ausgeführt werden ("+ex.ReasonCode+").","OK");}catch(Exception ex){await DisplayAlert("Kalender",ex.Message,"OK");}finally{busy=false;}
    }
    private async Task ReturnToPlannerAsync()
    {
        while(Navigation.ModalStack.Count>0)await Navigation.PopModalAsync();
    }
    /// <summary>
    /// This is an event handler, so it is async void. Navigation is marshalled to the main thread
    /// because the event may be raised on another thread.
    /// </summary>
    private async void AccessChanged(object? sender,EventArgs e)
    {
        if(!access.CanAccess("firedb.shiftplanning.manage"))
            await MainThread.InvokeOnMainThreadAsync(ReturnToPlannerAsync);
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // If the page is still on the modal stack, for example because another modal covers it, it
        // stays live. Only when it has been removed is its work cancelled and the access handler
        // detached.
        if(!Navigation.ModalStack.Contains(this))
        {
            lifetime.Cancel(); access.Changed-=AccessChanged;
        }
    }
}
