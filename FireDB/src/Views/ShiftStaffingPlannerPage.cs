/*
 * Builds and runs an in-code dialog for planning the staffing of one shift occurrence. The
 * constructor stores the API clients and the occurrence, records its version as the expected
 * version, subscribes to access and refresh-session events, and builds the whole view tree at
 * once. Data loading waits for the page's Loaded event. Refresh-session events never discard the
 * draft: they only update the connection text and whether Save is enabled. The remove-mode flag
 * and the saving and closing flags are shared state that the buttons and those handlers read and
 * change.
 */
using FireDB.Client.Api;
using FireDB.Services;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.ShiftPlanning;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public sealed partial class ShiftStaffingPlannerPage : ContentPage
{
    private bool closedRaised;
    public event EventHandler? Closed;
    /// <summary>
    /// The occurrence is not readonly, while expectedVersion below starts as its Version and is
    /// tracked separately.
    /// </summary>
    private readonly IShiftPlanningApiClient api; private readonly IAccessContextService access; private readonly QuavivelMemberHttpStore membersApi; private readonly FahrzeugApiClient vehiclesApi; private ShiftOccurrenceDetail occurrence;
    private readonly int calendarOrtswehrId; private readonly Func<Task> saved; private readonly VerticalStackLayout memberList = new() { Spacing = 4 };
    /// <summary>
    /// Draft assignments keyed by vehicle, position, slot number and member. Only the position is
    /// required, so one position can hold several entries that differ in slot or member.
    /// </summary>
    private readonly Dictionary<(Guid? VehicleId, Guid PositionId, int? SlotNumber, Guid? MemberId), ShiftStaffingSlotWrite> desired = [];
    private readonly VerticalStackLayout positionList = new() { Spacing = 10 };
    private readonly Dictionary<Guid, ShiftStaffingVehicleWrite> draftVehicles = [];
    private readonly Dictionary<Guid, List<ShiftPositionSlot>> draftSlots = [];
    /// <summary>
    /// Per-id image loads: the reference string, a cancellation source to stop the load, and the
    /// pending byte task.
    /// </summary>
    private readonly Dictionary<Guid, (string Reference, CancellationTokenSource Cancellation, Task<byte[]> Task)> imageCache = [];
    private long imageGeneration;
    private IReadOnlyList<ShiftVehicleProfileSummary> profiles = Array.Empty<ShiftVehicleProfileSummary>();
    private IReadOnlyList<ShiftPositionSummary> positions = Array.Empty<ShiftPositionSummary>();
    /// <summary>
    /// Reacts only when an invalidated model is staffing, detail, catalog or integrations. Even
    /// then it just rewrites the status text, leaving the draft as it is.
    /// </summary>
    private bool saving; private Button? writeSave; private void RefreshInvalidated(IReadOnlyList<string> models)
    { if (models.Any(x => x is "staffing" or "detail" or "catalog" or "integrations")) connectionState.Text = "Neuere Informationen verfügbar. Ihr Entwurf bleibt erhalten; Besetzung und Hinweise werden beim Speichern erneut geprüft."; }
    /// <summary>
    /// Both the interval header and the connection label carry AutomationIds so UI tests can find
    /// them.
    /// </summary>
    private readonly Label selectedLabel = new() { Text = "Zuerst eine Position auswählen", FontSize = 12 }, occurrenceHeader = new() { AutomationId = "Staffing_OccurrenceInterval" }, connectionState = new() { AutomationId = "Staffing_Connection" };
    private bool loaded, removeMode, dirty; private string? restoreFocusId; private Guid? editingVehicleId; private string editingProfileName = ""; private bool savingVehicleFunctions;
    private readonly Dictionary<Guid, int> editingFunctionCounts = [];
    private readonly Dictionary<Guid, bool> editingInstructionRequirements = [];
    private List<FireDB.Shared.DTOs.Fahrzeug.FahrzeugSummaryDto> vehicles = [];
    private readonly CancellationTokenSource lifetime = new();
    private int expectedVersion; private bool closing;
    private DateTimeOffset? candidateStart, candidateEnd;
    /// <summary>
    /// The key includes the start and end of the interval, so the same person and position for a
    /// different interval gets its own label.
    /// </summary>
    private readonly Dictionary<(Guid? Plan, Guid Position, int? Function, Guid? Member, DateTimeOffset Start, DateTimeOffset End), Label> participationLabels = [];
    /// <summary>
    /// Unlike participationLabels, this key has no interval, so one label per plan, position,
    /// function and member.
    /// </summary>
    private readonly Dictionary<(Guid? Plan, Guid Position, int? Function, Guid? Member), Label> qualificationLabels = [];
    private readonly Dictionary<Guid, string> candidateNames = [];
    private (Guid vehicle, Guid position, int slot)? candidateSlot;
    private (Guid? Plan, int? Target)? generalTarget;
    private string candidateQuery = ""; private int candidateOffset, candidateGeneration, previewGeneration;
    private CancellationTokenSource? candidateRequest, previewRequest;

    /// <summary>
    /// The session event may be raised off the UI thread, so all control updates are marshalled to
    /// the main thread. writeSave can still be null because the subscription in the constructor
    /// happens before Build assigns it. Save is enabled only if nothing is saving, the page is not
    /// closing and the session is writable.
    /// </summary>
    private void FreshnessChanged() => MainThread.BeginInvokeOnMainThread(() => { if (writeSave is not null) writeSave.IsEnabled = !saving && !closing && ShiftRefreshSession.Writable; connectionState.Text = ShiftRefreshSession.Writable ? "Verbindung geprüft; Speichern prüft den aktuellen Fachstand." : "Verbindung / Rechte nicht revalidiert. Schreiben gesperrt; Entwurf bleibt erhalten."; });
    public ShiftStaffingPlannerPage(IShiftPlanningApiClient api, IAccessContextService access, QuavivelMemberHttpStore membersApi, FahrzeugApiClient vehiclesApi, ShiftOccurrenceDetail occurrence, int calendarOrtswehrId, Func<Task> saved)
    {
        // expectedVersion starts from the occurrence's Version.
        this.api=api; this.access=access; this.membersApi=membersApi; this.vehiclesApi=vehiclesApi; this.occurrence=occurrence; expectedVersion = occurrence.Version;
        // The subscriptions are made before Content=Build(), so the handlers have to cope with
        // controls that do not exist yet.
        this.calendarOrtswehrId=calendarOrtswehrId; this.saved=saved; access.Changed += AccessChanged; ShiftRefreshSession.FreshnessChanged += FreshnessChanged; ShiftRefreshSession.Invalidated += RefreshInvalidated; Title="Besetzung planen"; BackgroundColor=Colors.Transparent; Content=Build();
        // Keyboard setup waits for a platform handler, and LoadAsync runs only once the page has
        // been loaded, not in the constructor.
        HandlerChanged += (_,_)=>ConfigureKeyboard(); Loaded += async (_,_)=>await LoadAsync();
    }

    private View Build()
    {
        // Both this button and Cancel in the footer go through CloseAsync.
        var close = SmallButton("✕","danger"); close.AutomationId="Staffing_Close"; SemanticProperties.SetDescription(close,"Besetzungsdialog schließen"); close.Clicked+=async (_,_)=>await CloseAsync();
        var title = new Label { Text = "Besetzung planen", FontSize=24, FontAttributes=FontAttributes.Bold, TextColor=Colors.White }; occurrenceHeader.TextColor=Color.FromArgb("#D9EAF7");
        // RefreshOccurrenceHeader fills occurrenceHeader before it is placed in the header stack.
        var header = new Grid { Padding = new Thickness(22,16), BackgroundColor=Color.FromArgb("#12304A"), ColumnDefinitions={new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Auto)}}; RefreshOccurrenceHeader(); header.Add(new VerticalStackLayout { Spacing = 2, Children = { title, occurrenceHeader } }, 0,0); header.Add(close,1,0);
        // Every keystroke re-renders the member list with the new search text.
        var search = new SearchBar { Placeholder = "Mitglied suchen …", AutomationId="Staffing_MemberSearch", BackgroundColor=Colors.White, TextColor=Color.FromArgb("#172033"), PlaceholderColor=Color.FromArgb("#64748B")}; SemanticProperties.SetDescription(search,"Mitglied suchen"); search.TextChanged+=(_,e)=>RenderMembers(e.NewTextValue);
        // Leaves remove mode and renders the candidates without a filter (null query).
        var toggle = new HorizontalStackLayout { Spacing = 6 }; var add = SmallButton("Kandidaten","primary"); add.Clicked+=(_,_)=>{removeMode=false;RenderMembers(null);}; toggle.Add(add);
        var members = new Grid { Padding=14,RowSpacing=8,RowDefinitions={new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Star)}}; members.Add(search,0,0); members.Add(toggle,0,1); members.Add(new ScrollView { Content = memberList },0,2);
        // Only switches the mode and the hint text. Clearing happens later, when a position is
        // clicked.
        var remove = SmallButton("Belegung entfernen","danger"); remove.Clicked+=(_,_)=>{removeMode=true; selectedLabel.Text="Position zum Leeren anklicken"; };
        var actions=new FlexLayout{ Wrap=FlexWrap.Wrap, Direction=FlexDirection.Column }; actions.Children.Add(remove); actions.Children.Add(AddOptionalMemberButton()); actions.Children.Add(AddVehicleButton());
        selectedLabel.TextColor=Color.FromArgb("#475569");
        var right=new VerticalStackLayout{Spacing=8,Children={new Label{Text="Mindestfunktionen, optionale Besetzung und Fahrzeuge",FontSize=19,FontAttributes=FontAttributes.Bold,TextColor=Color.FromArgb("#12304A")},selectedLabel,actions}};
        var right2=new Grid{Padding=14,RowSpacing=8,RowDefinitions={new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Star)}}; right2.Add(right,0,0); right2.Add(new ScrollView { Content = positionList },0,1);
        // The 310 width is only the initial value; the SizeChanged handler below replaces it.
        var body=new Grid{Padding=12,ColumnSpacing=12,BackgroundColor=Color.FromArgb("#E8EEF4"),ColumnDefinitions={new ColumnDefinition(new GridLength(310)),new ColumnDefinition(GridLength.Star)}};
        body.Add(SurfaceCard(members,"#EAF4FB","#9CC5DF"),0,0); body.Add(SurfaceCard(right2,"#F8FAFC","#B9C7D5"),1,0);
        // Save starts enabled only if the session is writable. FreshnessChanged later also takes
        // saving and closing into account.
        var cancel=SmallButton("Abbrechen","secondary"); cancel.AutomationId="Staffing_Cancel"; cancel.Clicked+=async(_,_)=>await CloseAsync(); var save=SmallButton("Zuweisungen speichern","success"); save.AutomationId="Staffing_Save"; writeSave=save; save.IsEnabled=ShiftRefreshSession.Writable; save.Clicked+=async(_,_)=>await SaveAsync();
        // Only calls ShiftRefreshSession.Changed(); the page's draft is left alone.
        var refresh=SmallButton("Verbindung erneut prüfen","primary"); refresh.AutomationId="Staffing_RefreshConnection"; refresh.Clicked+=(_,_)=>ShiftRefreshSession.Changed();
        connectionState.TextColor=Color.FromArgb("#475569");
        var footer=new FlexLayout{Padding=new Thickness(16,10),BackgroundColor=Colors.White,Wrap=FlexWrap.Wrap,JustifyContent=FlexJustify.SpaceBetween}; footer.Children.Add(connectionState); footer.Children.Add(refresh); footer.Children.Add(cancel); footer.Children.Add(save);
        // layout.Add without a row puts all three children in row 0. The following SetRow calls
        // move body to row 1 and footer to row 2, and header stays in row 0.
        var layout=new Grid{RowDefinitions={new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Star),new RowDefinition(GridLength.Auto)}}; layout.Add(header); layout.Add(body); layout.Add(footer); var card=PopupCard(layout); Grid.SetRow(body,1); Grid.SetRow(footer,2);
        // Member column width follows the page width: under 1100 it is 260, under 1500 it is 320,
        // otherwise 380. For example, a width of 1200 gives 320.
        SizeChanged += (_,_) => body.ColumnDefinitions[0].Width = new GridLength(Width < 1100 ? 260 : Width < 1500 ? 320 : 380);
        // The card sits inside a full-size grid whose background fills the space around it.
        var overlay=new Grid{BackgroundColor=Color.FromArgb("#E8EEF4")}; overlay.Add(card); return overlay;
    }
}
