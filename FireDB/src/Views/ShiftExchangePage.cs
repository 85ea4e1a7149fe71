/*
 * Shows shift exchange requests, switching between an inbox with filters and 25-entry pages, a
 * request detail with the actions the server allows, and a form that previews and creates a
 * replacement or swap. The constructor picks the first view and loads it on Loaded. User actions
 * pass through Run, which lets one run at a time, disables controls and turns API failures into
 * messages. Each view starts with Form, which moves the shared labels into a fresh layout, and
 * ends with Show. Close, access changes and disappearing cancel the shared token and detach the
 * session handlers.
 */
namespace FireDB.Views;

using System.Linq;
using FireDB.Services;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.ShiftPlanning;
using Microsoft.Maui.Controls;

public sealed class ShiftExchangePage : ContentPage
{
    /// <summary>
    /// Raised at most once, by NotifyClosed, whether the page ends through Close or through
    /// OnDisappearing.
    /// </summary>
    public event EventHandler? Closed;

    private readonly IShiftPlanningApiClient api;
    private readonly IAccessContextService access;
    private readonly Func<Task> refreshPlan;
    /// <summary>
    /// Cancelled by Close, AccessChanged and OnDisappearing. Its token goes to every API call, and
    /// Show and Run check it so nothing renders or starts after the page ends.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Source assignment of a new request. When set, the page opens on the create form, and
    /// LoadTargets and the submit action read its value.
    /// </summary>
    private readonly Guid? source;
    private readonly string createType;
    /// <summary>
    /// Weak references, so buttons of discarded views are not kept alive by this list.
    /// ApplyWriteGate walks it, and Action prunes dead entries before adding.
    /// </summary>
    private readonly List<System.WeakReference<Button>> writeButtons = [];
    private readonly DateTimeOffset? sourceStart;
    private readonly DateTimeOffset? sourceEnd;
    private readonly bool decisionPrompt;
    /// <summary>
    /// Guards the Loaded handler so the first load runs only once even if Loaded fires again.
    /// </summary>
    private bool started;
    private bool closedNotified;
    /// <summary>
    /// True while Run executes an action. Run refuses new actions and the picker handlers ignore
    /// changes while it is set.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set at the start of Close and reset only when the user keeps a draft. While set, it
    /// suppresses SetBusy after Run, FreshnessChanged and refresh reloads.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Marks unsaved edits in the create form. Close asks before discarding, and RefreshInvalidated
    /// will not reload while it is set; each view load clears it.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Set by AccessChanged so Close proceeds even if the discard prompt is answered with keep
    /// editing.
    /// </summary>
    private bool revoked;
    private string box = "mine";
    private string filter = "";
    private string typeFilter = "";
    /// <summary>
    /// Inbox paging offset, moved in steps of 25 and reset to 0 whenever the box or a filter
    /// changes.
    /// </summary>
    private int offset;
    /// <summary>
    /// Reload of the last inbox or detail view shown; RefreshInvalidated reruns it.
    /// </summary>
    private Func<Task>? view;
    /// <summary>
    /// Created once and moved into each new layout by Form, so text written by Run and by actions
    /// lands in whatever view is current.
    /// </summary>
    private readonly Label message = new();
    private readonly Label connectionState = new() { AutomationId = "ShiftExchange_Connection" };

    /// <summary>
    /// Holds with the request permission alone, or with approve and manage together. Run refuses to
    /// start without it, and SetBusy keeps controls disabled.
    /// </summary>
    private bool Allowed => access.CanAccess("firedb.shiftplanning.exchange.request") ||
        (access.CanAccess("firedb.shiftplanning.exchange.approve") && access.CanAccess("firedb.shiftplanning.manage"));

    /// <summary>
    /// Shows a shell with a retry button at once, subscribes to access and session events, and
    /// defers the first load to Loaded. The first view is chosen in order: a targetId opens its
    /// detail, a source opens the create form, otherwise the inbox opens.
    /// </summary>
    public ShiftExchangePage(IShiftPlanningApiClient api, IAccessContextService access, Func<Task> refreshPlan,
        Guid? source = null, string createType = "replacement", Guid? targetId = null,
        DateTimeOffset? sourceStart = null, DateTimeOffset? sourceEnd = null, bool decisionPrompt = false)
    {
        this.api = api;
        this.access = access;
        this.refreshPlan = refreshPlan;
        this.source = source;
        this.createType = createType;
        this.sourceStart = sourceStart;
        this.sourceEnd = sourceEnd;
        this.decisionPrompt = decisionPrompt;
        Title = "Vertretung und Tausch";
        SetDynamicResource(BackgroundColorProperty, "FullscreenWindowBackground");
        var form = Form();
        form.Add(Action("Erneut laden", "Retry", source is null ? Inbox : Create));
        Show(form);
        access.Changed += AccessChanged;
        ShiftRefreshSession.Invalidated += RefreshInvalidated;
        ShiftRefreshSession.FreshnessChanged += FreshnessChanged;
        Loaded += async (_, _) =>
        {
            if (started) return;
            started = true;
            await Run(targetId is Guid id ? () => Detail(id) : source is not null ? Create : Inbox);
        };
    }

    /// <summary>
    /// Only ever disables: live write buttons are switched off while the session is not writable,
    /// and turning them back on is left to SetBusy and Action. The connection label shows a notice
    /// while writes are blocked and is empty otherwise.
    /// </summary>
    private void ApplyWriteGate()
    {
        foreach (var reference in writeButtons)
            if (reference.TryGetTarget(out var button) && !ShiftRefreshSession.Writable)
                button.IsEnabled = false;
        connectionState.Text = ShiftRefreshSession.Writable ? ""
            : "Verbindung / Rechte noch nicht revalidiert. Schreiben gesperrt; Entwurf bleibt erhalten.";
    }

    /// <summary>
    /// Posted to the main thread because it changes controls. SetBusy(busy) first restores every
    /// control's enabled state for the current busy flag, then the write gate is applied on top.
    /// </summary>
    private void FreshnessChanged() => MainThread.BeginInvokeOnMainThread(() =>
    {
        if (closing) return;
        SetBusy(busy);
        ApplyWriteGate();
    });

    /// <summary>
    /// The AutomationId is ShiftExchange_ plus id. Buttons whose id names a write action join the
    /// write gate and start disabled when the session is not writable.
    /// </summary>
    private Button Action(string text, string id, Func<Task> action)
    {
        var b = new Button { Text = text, AutomationId = "ShiftExchange_" + id, MinimumHeightRequest = 40 };
        if (id is "Accept" or "Expire" or "Reject" or "Create" or "Approve" or "Decline" or "Withdraw")
        {
            writeButtons.RemoveAll(x => !x.TryGetTarget(out _));
            writeButtons.Add(new System.WeakReference<Button>(b));
            b.IsEnabled = ShiftRefreshSession.Writable;
        }
        SemanticProperties.SetDescription(b, text);
        // The close button bypasses Run, so it still works while another action is busy. Since
        // other actions already run inside Run, they call Inbox or Detail directly, because a
        // nested Run would return at once on busy.
        b.Clicked += async (_, _) =>
        {
            if (id == "Close") { await Close(); return; }
            await Run(action);
        };
        return b;
    }

    /// <summary>
    /// Touches only direct children of the stack inside the current ScrollView, so nothing happens
    /// when Content is a plain label. Every child but the close button is enabled only when not
    /// busy and Allowed; for example, with busy false but Allowed false, all but close stay
    /// disabled.
    /// </summary>
    private void SetBusy(bool value)
    {
        if (Content is ScrollView { Content: VerticalStackLayout layout })
            foreach (var child in layout.Children.OfType<VisualElement>())
                if (child.AutomationId != "ShiftExchange_Close")
                    child.IsEnabled = !value && Allowed;
        ApplyWriteGate();
    }

    /// <summary>
    /// Returns without effect while busy, closing, cancelled or not Allowed. Cancellation is
    /// swallowed silently, which is how Show's token check ends loads that finish after close.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        if (busy || closing || lifetime.IsCancellationRequested || !Allowed) return;
        busy = true;
        SetBusy(true);
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (FireDB.Shared.ShiftPlanning.ShiftPlanningApiException exception)
        when (exception.StatusCode is System.Net.HttpStatusCode.Unauthorized
            or System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound)
        {
            // 401, 403 and 404 replace the whole view with a notice and drop the draft flag, since
            // nothing is left to act on.
            var form = Form();
            form.Add(new Label { Text = "Die Anfrage ist nicht mehr verfügbar oder sichtbar." });
            Show(form);
            dirty = false;
        }
        catch (FireDB.Shared.ShiftPlanning.ShiftPlanningApiException exception)
        {
            // Other API errors keep the current view and its inputs. A 409 Conflict adds a hint to
            // reload; anything else shows the reason code.
            message.Text = exception.StatusCode == System.Net.HttpStatusCode.Conflict
                ? $"Der Serverstand hat sich geändert ({exception.ReasonCode}). Ihre Eingaben bleiben erhalten. Bitte aktuellen Plan oder Anfrage neu laden."
                : "Anfrage fehlgeschlagen: " + exception.ReasonCode;
        }
        catch (Exception) { message.Text = "Die Verbindung ist fehlgeschlagen. Ihre Eingaben bleiben erhalten."; }
        finally { busy = false; if (!closing) SetBusy(false); }
    }

    /// <summary>
    /// The shared labels are detached from the previous layout first, because an element can have
    /// only one parent. Then the refresh-connection button, the close button and the cleared
    /// message are added, and the write gate is applied.
    /// </summary>
    private VerticalStackLayout Form()
    {
        var layout = new VerticalStackLayout { Padding = 20, Spacing = 10 };
        (connectionState.Parent as Layout)?.Remove(connectionState); (message.Parent as Layout)?.Remove(message);
        layout.Add(connectionState);
        layout.Add(Action("Verbindung erneut prüfen", "RefreshConnection", () =>
        {
            // Only asks the session to revalidate; the result arrives later through
            // FreshnessChanged.
            ShiftRefreshSession.Changed();
            return Task.CompletedTask;
        }));
        ApplyWriteGate();
        layout.Add(Action("Schließen", "Close", Close));
        message.Text = "";
        layout.Add(message);
        return layout;
    }

    /// <summary>
    /// Throws OperationCanceledException once the page has ended, so a late load never replaces the
    /// closed content; Run absorbs it.
    /// </summary>
    private void Show(VerticalStackLayout form)
    {
        lifetime.Token.ThrowIfCancellationRequested();
        Content = new ScrollView { Content = form };
    }

    private static string State(string state) => state switch
    {
        "open" => "Offen",
        "awaiting_approval" => "Wartet auf Freigabe",
        "completed" => "Abgeschlossen",
        "rejected" => "Abgelehnt",
        "withdrawn" => "Zurückgezogen",
        "expired" => "Abgelaufen",
        "conflicted" => "Konflikt",
        _ => state
    };

    private static string Evidence(string state) => state switch
    {
        "satisfied" => "Nachgewiesen",
        "unknown" => "Unbekannt",
        "hidden" => "Nicht einsehbar",
        "not_configured" => "Kein Nachweis gefordert",
        _ => state
    };

    /// <summary>
    /// Fetches one page for the current box, filters and offset, then rebuilds the view and records
    /// itself for reloads. Page size 25 is fixed here: offset 50 shows page 3, and with 60 results
    /// at offset 50 the next button is hidden because 75 is not below 60.
    /// </summary>
    private async Task Inbox()
    {
        var result = await api.GetExchangesAsync(box, filter, typeFilter, offset, lifetime.Token);
        var layout = Form();
        dirty = false;
        view = Inbox;
        layout.Add(new Label { Text = "Meine Anfragen", FontSize = 22 });
        foreach (var entry in new[] { ("mine", "Von mir erstellt"), ("incoming", "An mich gerichtet"),
            ("open", "Offene Vertretungen"), ("approval", "Zur Freigabe") })
        {
            // The approval box is offered only with both approve and manage permissions.
            if (entry.Item1 == "approval" && (!access.CanAccess("firedb.shiftplanning.exchange.approve") ||
                !access.CanAccess("firedb.shiftplanning.manage"))) continue;
            layout.Add(Action(entry.Item2, "Box_" + entry.Item1, async () =>
            {
                box = entry.Item1;
                offset = 0;
                await Inbox();
            }));
        }
        // The empty string means no filter and maps to the first entry, so SelectedIndex shows the
        // current filter after each rebuild.
        var states = new[] { "", "open", "awaiting_approval", "completed", "rejected", "withdrawn", "expired", "conflicted" };
        var picker = new Picker { Title = "Status", AutomationId = "ShiftExchange_StatusFilter", ItemsSource = states.Select(s => s == "" ? "Alle Zustände" : State(s)).ToList(), SelectedIndex = Array.IndexOf(states, filter) };
        SemanticProperties.SetDescription(picker, "Anfragen nach Status filtern");
        // SelectedIndex is set before this handler is attached, so a rebuild does not trigger a
        // reload. Picker changes are not Actions, so they call Run themselves.
        picker.SelectedIndexChanged += async (_, _) =>
        {
            if (picker.SelectedIndex < 0 || busy) return;
            filter = states[picker.SelectedIndex]; offset = 0;
            await Run(Inbox);
        };
        layout.Add(picker);
        var types = new[] { "", "replacement", "swap" };
        var kind = new Picker { Title = "Anfragetyp", AutomationId = "ShiftExchange_TypeFilter", ItemsSource = new[] { "Alle Typen", "Vertretung", "Tausch" }, SelectedIndex = Array.IndexOf(types, typeFilter) };
        SemanticProperties.SetDescription(kind, "Anfragetyp auswählen");
        kind.SelectedIndexChanged += async (_, _) =>
        {
            if (kind.SelectedIndex < 0 || busy) return;
            typeFilter = types[kind.SelectedIndex]; offset = 0;
            await Run(Inbox);
        };
        layout.Add(kind);
        layout.Add(new Label { Text = $"{result.Total} Anfragen · Seite {offset / 25 + 1}" });
        foreach (var row in result.Items)
            layout.Add(Action($"{(row.RequestType == "swap" ? "Tausch" : "Vertretung")} · {State(row.Status)} · {row.CreatedAt:dd.MM. HH:mm}",
                $"Request_{row.RequestId}", () => Detail(row.RequestId)));
        if (offset > 0) layout.Add(Action("Vorherige Seite", "Previous", async () => { offset -= 25; await Inbox(); }));
        if (offset + 25 < result.Total) layout.Add(Action("Nächste Seite", "Next", async () => { offset += 25; await Inbox(); }));
        Show(layout);
    }

    /// <summary>
    /// When the proposal has entries, a summary counts satisfied evidence before and after. For
    /// example, two satisfied qualifications in the current list and one in the proposed list read
    /// 2 → 1. Hidden names, positions and vehicles fall back to placeholders, and hidden
    /// participation times are not printed.
    /// </summary>
    private void Snapshot(VerticalStackLayout form, ShiftExchangeSnapshot snapshot)
    {
        if (snapshot.Proposed.Count > 0)
            form.Add(new Label
            {
                Text = $"Betroffene Besetzungen · Qualifikation nachgewiesen: "
                    + $"{snapshot.Current.Count(x => x.QuavivelState == "satisfied")} → "
                    + $"{snapshot.Proposed.Count(x => x.QuavivelState == "satisfied")} · "
                    + $"Fahrzeugeinweisung nachgewiesen: "
                    + $"{snapshot.Current.Count(x => x.VehicleInstructionState == "satisfied")} → "
                    + $"{snapshot.Proposed.Count(x => x.VehicleInstructionState == "satisfied")}"
            });
        foreach (var (title, values) in new[] { ("Vorher", snapshot.Current), ("Nachher", snapshot.Proposed) })
        {
            form.Add(new Label { Text = title, FontAttributes = FontAttributes.Bold });
            foreach (var item in values)
                form.Add(new Label
                {
                    Text = $"{item.OccurrenceTitle} · {item.MemberDisplayName ?? "Geschütztes Mitglied"}\n"
                        + $"{item.PositionDisplayName ?? "Position"} {item.SlotNumber} · {item.VehicleDisplayName ?? "–"}\n"
                        + (item.ParticipationHidden ? "Teilnahmezeit geschützt"
                        : $"{item.ParticipationStartUtc:dd.MM.yyyy HH:mm zzz} – {item.ParticipationEndUtc:dd.MM.yyyy HH:mm zzz}")
                        + $"\nQualifikation: {Evidence(item.QuavivelState)} · Fahrzeugeinweisung: {Evidence(item.VehicleInstructionState)}"
                });
        }
        form.Add(new Label { Text = "Positionen, Fahrzeuge und Teilnahmezeiten bleiben erhalten. Die Besetzung ändert sich erst nach planerischer Freigabe." });
    }

    /// <summary>
    /// Builds the view from the flags the server returns and records itself for reloads. As a
    /// decision prompt it uses a bare layout without Form's chrome and overview button, adds
    /// decline and later next to accept, and closes after accept or decline.
    /// </summary>
    private async Task Detail(Guid id)
    {
        var row = await api.GetExchangeAsync(id, lifetime.Token);
        var layout = decisionPrompt
            ? new VerticalStackLayout { Padding = 24, Spacing = 12 }
            : Form();
        dirty = false;
        view = () => Detail(id);
        // Form normally moves the message label in; the bare prompt layout does it here so Run and
        // Transition can still report.
        if (decisionPrompt) { message.Text = ""; (message.Parent as Layout)?.Remove(message); layout.Add(message); }
        if (!decisionPrompt) layout.Add(Action("Zur Übersicht", "Back", Inbox));
        layout.Add(new Label { Text = State(row.Status), FontSize = 22 });
        if (row.CoverageStartUtc is { } coverageStart && row.CoverageEndUtc is { } coverageEnd)
            layout.Add(new Label
            {
                Text = $"Vertretungszeitraum: " + $"{coverageStart.ToLocalTime():dd.MM.yyyy HH:mm}–{coverageEnd.ToLocalTime():dd.MM.yyyy HH:mm}",
                FontAttributes = FontAttributes.Bold
            });
        layout.Add(new Label { Text = row.InitiationOrigin == "service"
            ? "Dienstlich gestartete Vertretung; keine Selbsterklärung des betroffenen Mitglieds."
            : "Vom Mitglied gestartete Anfrage" });
        Snapshot(layout, row.Snapshot);
        if (!string.IsNullOrWhiteSpace(row.Comment)) layout.Add(new Label { Text = row.Comment });
        // A preview conflict is preferred over the stored reason code.
        if (row.PreviewConflict is not null || row.ReasonCode is not null)
            layout.Add(new Label { Text = "Konfliktgrund: " + (row.PreviewConflict ?? row.ReasonCode) });
        if (!decisionPrompt)
        {
            layout.Add(Action("Aktuellen Plan neu laden", "ReloadPlan", async () =>
            {
                await refreshPlan();
                await Detail(id);
            }));
            layout.Add(Action("Anfrage neu laden", "Reload", () => Detail(id)));
        }
        // Created even when not shown so Transition can read it; unshown, it stays unchecked and
        // false is sent.
        var confirmation = new CheckBox { AutomationId = "ShiftExchange_Warnings" };
        SemanticProperties.SetDescription(confirmation, "Übernahme trotz unvollständiger Qualifikations- oder Einweisungsnachweise bestätigen");
        if (row.WarningRequired)
        {
            layout.Add(new Label { Text = "Qualifikation oder Fahrzeugeinweisung ist nicht vollständig nachgewiesen. Die Übernahme bewusst bestätigen." });
            layout.Add(confirmation);
        }
        if (row.CanAccept) layout.Add(Action("Annehmen", "Accept", () => Transition("accept")));
        if (decisionPrompt && row.CanAccept)
        {
            layout.Add(Action("Ablehnen", "Decline", () => Transition("decline")));
            layout.Add(Action("Später entscheiden", "Later", Close));
        }
        if (row.CanApprove) layout.Add(Action("Genehmigen und anwenden", "Approve", () => Transition("approve")));
        // Offered when the status reads expired while the stored status is still open or awaiting
        // approval. It is shown to the creator, or to users with approve and manage.
        if (row.Status == "expired" && row.StoredStatus is "open" or "awaiting_approval" &&
            (row.IsMine || (access.CanAccess("firedb.shiftplanning.exchange.approve") &&
                access.CanAccess("firedb.shiftplanning.manage"))))
            layout.Add(Action("Ablauf abschließen", "Expire", () => Transition("expire")));
        if (row.Status is "open" or "awaiting_approval")
        {
            if (row.IsMine) layout.Add(Action("Zurückziehen", "Withdraw", () => Transition("withdraw")));
            // Outside the prompt, decline is limited to a non-creator who is the target or has
            // accepted, and the current user id must parse as a Guid.
            if (!decisionPrompt && Guid.TryParse(SessionState.UserUuid, out var member) &&
                !row.IsMine && (row.TargetMemberId == member || row.AcceptedMemberId == member))
                layout.Add(Action("Ablehnen", "Decline", () => Transition("decline")));
            if (access.CanAccess("firedb.shiftplanning.exchange.approve") &&
                access.CanAccess("firedb.shiftplanning.manage"))
                layout.Add(Action("Planerisch ablehnen", "Reject", () => Transition("reject")));
        }
        foreach (var item in row.History)
            layout.Add(new Label { Text = $"{item.OccurredAt:dd.MM.yyyy HH:mm} · {State(item.ToStatus)}" });
        Show(layout);

        // Accept and approve are blocked locally until the box is ticked when a warning is
        // required. Version and fingerprint come from the row this view was built from, so acting
        // on a changed request is answered by the server and shown by Run.
        async Task Transition(string action)
        {
            if ((action == "accept" || action == "approve") && row.WarningRequired && !confirmation.IsChecked)
            {
                message.Text = "Bitte die unvollständigen Nachweise bewusst bestätigen.";
                return;
            }
            var updated = await api.ActOnExchangeAsync(id, new ShiftExchangeAction(action, row.Version,
                confirmation.IsChecked, row.ActionFingerprint), lifetime.Token);
            // A completed or awaiting-approval result may change the plan, so the caller's plan
            // reloads before the view.
            if (updated.Status is "completed" or "awaiting_approval")
                await refreshPlan();
            // In a decision prompt accept and decline end the dialog; every other case reloads the
            // request.
            if (decisionPrompt && action is "accept" or "decline")
            {
                dirty = false;
                await Close();
            }
            else await Detail(id);
        }
    }

    /// <summary>
    /// Submits in two steps: a server preview shown in a confirmation dialog, then the create call,
    /// after which the new request's detail opens. Replacements carry an explicit period entered in
    /// local time. Swaps keep the participation intervals and need a target assignment.
    /// </summary>
    private async Task Create()
    {
        var layout = Form();
        // Generated once per form build, so every submit from this form sends the same request id.
        Guid? requestId = Guid.NewGuid();
        ShiftExchangeOption? selected = null;
        int optionOffset = 0;
        layout.Add(new Label
        {
            Text = createType == "swap" ? "Tausch anfragen" : "Vertretung anfragen",
            FontSize = 22
        });
        // Without a source period the default is one hour starting an hour from now; a missing end
        // is one hour after the start.
        var start = (sourceStart ?? DateTimeOffset.Now.AddHours(1)).ToLocalTime();
        var end = (sourceEnd ?? start.AddHours(1)).ToLocalTime();
        DatePicker startDate = new() { Date = start.Date, AutomationId = "ShiftExchange_StartDate" };
        TimePicker startTime = new() { Time = start.TimeOfDay, AutomationId = "ShiftExchange_StartTime" };
        DatePicker endDate = new() { Date = end.Date, AutomationId = "ShiftExchange_EndDate" };
        TimePicker endTime = new() { Time = end.TimeOfDay, AutomationId = "ShiftExchange_EndTime" };
        if (createType == "replacement")
        {
            layout.Add(new Label
            {
                Text = "Zeitraum der Vertretung",
                FontAttributes = FontAttributes.Bold
            });
            layout.Add(new Label { Text = "Beginn" });
            layout.Add(startDate);
            layout.Add(startTime);
            layout.Add(new Label { Text = "Ende" });
            layout.Add(endDate);
            layout.Add(endTime);
            startDate.DateSelected += (_, _) => dirty = true;
            endDate.DateSelected += (_, _) => dirty = true;
            startTime.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(TimePicker.Time)) dirty = true;
            };
            endTime.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(TimePicker.Time)) dirty = true;
            };
        }
        var choice = new Picker { Title = "Ziel auswählen", AutomationId = "ShiftExchange_Target", ItemDisplayBinding = new Binding(nameof(ShiftExchangeOption.Label)) };
        SemanticProperties.SetDescription(choice, "Zielmitglied oder Tauschassignment auswählen");
        var summary = new Label
        {
            Text = createType == "swap" ? "Bitte ein Zielassignment auswählen." : "Offene Vertretung für berechtigte Mitglieder."
        };

        // Moves the option offset by delta and clamps it at zero, so previous on the first page
        // stays at 0. The new page replaces the picker items and clears the selection.
        async Task LoadTargets(int delta)
        {
            optionOffset = Math.Max(0, optionOffset + delta);
            // Create is only routed to with a source set, by the constructor and by the retry
            // button.
            var page = await api.GetExchangeOptionsAsync(source!.Value, createType, optionOffset, lifetime.Token);
            choice.ItemsSource = page.Items.ToList();
            choice.SelectedIndex = -1;
            summary.Text = $"Zielauswahl: {page.Total} Einträge · Seite {optionOffset / 25 + 1}";
        }

        // An empty selection leaves selected null, which submits an open replacement and fails the
        // swap check.
        choice.SelectedIndexChanged += (_, _) =>
        {
            selected = choice.SelectedItem as ShiftExchangeOption;
            dirty = true;
            summary.Text = selected?.Label ?? (createType == "swap" ? "Zielassignment erforderlich" : "Offene Vertretung");
        };
        layout.Add(choice);
        layout.Add(summary);
        layout.Add(Action("Ziele laden", "Targets", () => LoadTargets(0)));
        layout.Add(Action("Vorherige Ziele", "TargetsPrevious", () => LoadTargets(-25)));
        layout.Add(Action("Weitere Ziele", "TargetsNext", () => LoadTargets(25)));
        if (createType == "replacement")
            layout.Add(Action("Als offene Vertretung", "OpenReplacement", () =>
            {
                selected = null;
                choice.SelectedIndex = -1;
                summary.Text = "Offene Vertretung";
                dirty = true;
                return Task.CompletedTask;
            }));
        var comment = new Editor { Placeholder = "Optionale Bemerkung", MaxLength = 500, AutoSize = EditorAutoSizeOption.TextChanges, AutomationId = "ShiftExchange_Comment" };
        comment.TextChanged += (_, _) => dirty = true;
        layout.Add(comment);
        layout.Add(Action("Anfrage absenden", "Create", async () =>
        {
            // A swap needs a target assignment; a replacement may go out without a target.
            if (createType == "swap" && selected?.AssignmentId is null)
            {
                message.Text = "Bitte ein Zielassignment auswählen.";
                return;
            }
            DateTimeOffset? createStart = null;
            DateTimeOffset? createEnd = null;
            if (createType == "replacement")
            {
                // Date and time are combined as local wall-clock time and converted to UTC.
                createStart = new DateTimeOffset(DateTime.SpecifyKind(
                    (startDate.Date + startTime.Time).Value, DateTimeKind.Local)).ToUniversalTime();
                createEnd = new DateTimeOffset(DateTime.SpecifyKind(
                    (endDate.Date + endTime.Time).Value, DateTimeKind.Local)).ToUniversalTime();
                // Zero-length or reversed periods are rejected before any server call.
                if (createEnd <= createStart)
                {
                    message.Text = "Der Vertretungszeitraum muss positiv sein.";
                    return;
                }
            }
            var request = new ShiftExchangeCreate(requestId.Value, createType, source!.Value,
                selected?.AssignmentId, selected?.MemberId, comment.Text,
                createStart, createEnd);
            var preview = await api.PreviewExchangeAsync(request, lifetime.Token);
            // The page may have closed during the preview; Run swallows this cancellation.
            lifetime.Token.ThrowIfCancellationRequested();
            var qualification = string.Join("\n", preview.Snapshot.Proposed
                .Select(item => $"Qualifikation: {Evidence(item.QuavivelState)} · Fahrzeugeinweisung: {Evidence(item.VehicleInstructionState)}"));
            // Choosing to keep editing returns with the draft and dirty flag untouched.
            if (!await DisplayAlert("Anfrage absenden",
                $"{(createType == "swap" ? "Tausch" : "Vertretung")} · {selected?.Label ?? "offene Anfrage"}\n" +
                (createStart is null
                    ? "Die Teilnahmeintervalle bleiben unverändert."
                    : $"Zeitraum: {createStart.Value.ToLocalTime():dd.MM.yyyy HH:mm}–{createEnd!.Value.ToLocalTime():dd.MM.yyyy HH:mm}") +
                "\n" + qualification,
                "Absenden", "Weiter bearbeiten"))
                return;
            lifetime.Token.ThrowIfCancellationRequested();
            var created = await api.CreateExchangeAsync(request, lifetime.Token);
            dirty = false;
            await Detail(created.RequestId);
        }));
        // The handlers above mark only later edits, so building the form does not count as a
        // change.
        dirty = false;
        Show(layout);
    }

    /// <summary>
    /// A dirty draft needs confirmation, and keeping it resets closing and aborts unless access was
    /// revoked. Otherwise the token is cancelled, the handlers are removed from the static session
    /// events so they stop referencing the page, the page is popped only if it is on the modal
    /// stack, and Closed is raised.
    /// </summary>
    private async Task Close()
    {
        if (closing) return;
        closing = true;
        if (dirty && !await DisplayAlert("Ungespeicherte Anfrage", "Entwurf verwerfen?", "Verwerfen", "Weiter bearbeiten") && !revoked)
        {
            closing = false;
            return;
        }
        lifetime.Cancel();
        access.Changed -= AccessChanged;
        ShiftRefreshSession.Invalidated -= RefreshInvalidated;
        ShiftRefreshSession.FreshnessChanged -= FreshnessChanged;
        Content = new Label { Text = "Geschlossen" };
        if (Navigation.ModalStack.Contains(this)) await Navigation.PopModalAsync();
        NotifyClosed();
    }

    /// <summary>
    /// Work in progress is cancelled at once. On the main thread the draft flag is then cleared so
    /// no discard prompt appears, a notice replaces the content, and Close runs.
    /// </summary>
    private async void AccessChanged(object? sender, EventArgs args)
    {
        revoked = true;
        lifetime.Cancel();
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            dirty = false;
            Content = new Label
            {
                Text = "Zugriffsrechte wurden geändert."
            };
            await Close();
        });
    }

    /// <summary>
    /// Returning true stops the default back navigation and leaves the decision, including the
    /// discard prompt, to Close.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _ = Close();
        return true;
    }

    /// <summary>
    /// Close and OnDisappearing both call this, and the flag keeps Closed to one event.
    /// </summary>
    private void NotifyClosed()
    {
        if (closedNotified) return;
        closedNotified = true;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Covers the page leaving without Close. After Close, the repeated cancel and handler removals
    /// change nothing, and NotifyClosed skips the second event.
    /// </summary>
    protected override void OnDisappearing()
    {
        lifetime.Cancel();
        access.Changed -= AccessChanged;
        ShiftRefreshSession.Invalidated -= RefreshInvalidated;
        ShiftRefreshSession.FreshnessChanged -= FreshnessChanged;
        NotifyClosed();
        base.OnDisappearing();
    }

    private async void RefreshInvalidated(IReadOnlyList<string> models)
    {
        // Reloads the current view only when the inbox model changed, and never replaces a draft
        // or interrupts a running action; the user is informed instead.
        if (!models.Contains("exchange_inbox") || closing || lifetime.IsCancellationRequested) return;
        // A reload would rebuild the form and lose edits, and Run refuses while busy, so only the
        // notice is shown.
        if (dirty || busy)
        {
            message.Text = "Neuere Informationen verfügbar. Ihr Entwurf bleibt erhalten; vor dem Speichern wird die Version geprüft.";
            return;
        }
        await Run(view ?? Inbox);
    }
}
