/*
 * Shows the user's shift-planning notifications as a paged, modal page where they can switch
 * between unread and all, select up to 100 for a batch read confirmation, mark single items read,
 * or open an item's target. Load fetches one page and rebuilds the whole row stack each time.
 * Every button goes through Run, which lets only one action run at a time and turns failures into
 * a status message. Read buttons are tracked and enabled only while ShiftRefreshSession reports
 * Writable. Close unsubscribes the page from session and access events, cancels the shared
 * lifetime token and pops the page.
 */
using FireDB.Services;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.ShiftPlanning;

namespace FireDB.Views;

public sealed class ShiftNotificationsPage : ContentPage
{
 readonly IShiftPlanningApiClient api;
 readonly IAccessContextService access;
 readonly Func<Guid, CancellationToken, Task> navigate;
 readonly CancellationTokenSource lifetime = new();
 /// <summary>
 /// Maps notification id to the version seen when it was checked. It survives reloads, so
 /// checkboxes are restored on rebuilt rows, and it is what the batch read sends.
 /// </summary>
 readonly Dictionary<Guid, int> selected = new();
 readonly VerticalStackLayout rows = new() { Spacing = 8, Padding = 16 };
 readonly Label state = new() { AutomationId = "ShiftNotifications_State" };
 /// <summary>
 /// Held weakly because each Load replaces the buttons. Action prunes dead entries before adding a
 /// new one.
 /// </summary>
 readonly List<WeakReference<Button>> writeButtons = new();
 bool unread;
 bool busy;
 bool closed;
 /// <summary>
 /// Start index of the current page; Previous and Next move it in steps of 25.
 /// </summary>
 int offset;
 /// <summary>
 /// Runs on the main thread. Read buttons are disabled while an action is running or the session is
 /// not writable; Run also calls this when it finishes.
 /// </summary>
 void FreshnessChanged() => MainThread.BeginInvokeOnMainThread(() =>
 {
  if (closed) return;
  foreach (var reference in writeButtons)
   if (reference.TryGetTarget(out var button)) button.IsEnabled = !busy && ShiftRefreshSession.Writable;
  if (!ShiftRefreshSession.Writable) state.Text = "Verbindung / Rechte nicht revalidiert. Lesebestätigung gesperrt.";
 });
 public event EventHandler? Closed;
 public ShiftNotificationsPage(IShiftPlanningApiClient api, IAccessContextService access, Func<Guid, CancellationToken, Task> navigate)
 {
  this.api = api; this.access = access; this.navigate = navigate; access.Changed += AccessChanged; ShiftRefreshSession.FreshnessChanged += FreshnessChanged;
  Title = "Persönliche Hinweise"; SetDynamicResource(BackgroundColorProperty, "FullscreenWindowBackground");
  rows.Add(new Label { Text = "Persönliche Hinweise", FontSize = 24, FontAttributes = FontAttributes.Bold });
  rows.Add(state);
  rows.Add(Action("Erneut laden", "InitialRetry", Load));
  rows.Add(Action("Schließen", "InitialClose", Close));
  // Show runs before the first fetch so the title, retry and close buttons appear at once; Loaded
  // then starts the first Load.
  Show(); Loaded += async (_, _) => await Run(Load); ShiftRefreshSession.Invalidated += Invalidated;
 }

 Button Action(string text, string id, Func<Task> action)
 {
  var button = new Button { Text = text, AutomationId = "ShiftNotifications_" + id, MinimumHeightRequest = 40 };
  // Only the batch and per-item read buttons depend on writability; filter, paging and open
  // buttons stay enabled.
  if (id == "ReadBatch" || id.StartsWith("Read_"))
  {
   writeButtons.RemoveAll(x => !x.TryGetTarget(out _)); writeButtons.Add(new(button));
   button.IsEnabled = ShiftRefreshSession.Writable;
  }
  SemanticProperties.SetDescription(button, text);
  button.Clicked += async (_, _) => await Run(action); return button;
 }
 async Task Run(Func<Task> action)
 {
  // A click that arrives while another action is running is dropped, not queued. Cancellation is
  // silent, and other errors leave the selection untouched.
  if (busy || closed) return; busy = true;
  try { await action(); }
  catch (OperationCanceledException) { }
  catch { state.Text = "Hinweis derzeit nicht verfügbar. Bitte erneut laden; Auswahl bleibt erhalten."; }
  finally { busy = false; FreshnessChanged(); }
 }
 async Task Load()
 {
  // If the page was closed while the request was in flight, this throws before the rows are
  // rebuilt, and Run swallows it.
  var page = await api.GetNotificationsAsync(unread, offset, lifetime.Token); lifetime.Token.ThrowIfCancellationRequested();
  rows.Clear(); rows.Add(state);
  var filters = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap };
  // The label shows the current mode. Toggling resets the offset to 0 so the new filter starts at
  // its first page.
  filters.Add(Action(unread ? "Ungelesen" : "Alle", "Filter", async () => { unread = !unread; offset = 0; await Load(); }));
  filters.Add(Action("Erneut laden", "Retry", Load));
  filters.Add(Action("Verbindung prüfen", "RefreshConnection", () => { ShiftRefreshSession.Changed(); return Task.CompletedTask; }));
  // An empty selection does nothing. The selection is cleared only after the server call succeeds,
  // so a failure keeps it for a retry.
  filters.Add(Action("Auswahl gelesen", "ReadBatch", async () => { if (selected.Count == 0) return;
    await api.MarkNotificationsReadAsync(new([.. selected.Select(x => new ShiftNotificationRead(x.Key, x.Value))]), lifetime.Token); selected.Clear(); await Load(); }));
  filters.Add(Action("Schließen", "Close", Close));
  rows.Add(filters);
  state.Text = $"{page.Total} Hinweise";
  foreach (var n in page.Items)
  {
   var row = new VerticalStackLayout { AutomationId = "Notification_" + n.NotificationId };
   var check = new CheckBox { IsChecked = selected.ContainsKey(n.NotificationId), AutomationId = "Notification_Select_" + n.NotificationId };
   SemanticProperties.SetDescription(check, "Hinweis zur Lesebestätigung auswählen");
   // Checking a new item when 100 are already selected unchecks it again; the resulting false
   // event just removes an id that is not there.
   check.CheckedChanged += (_, e) => { if (e.Value && selected.Count >= 100 && !selected.ContainsKey(n.NotificationId)) { check.IsChecked = false; state.Text = "Höchstens 100 Hinweise gemeinsam auswählen."; } else if (e.Value) selected[n.NotificationId] = n.Version; else selected.Remove(n.NotificationId); };
   row.Add(check);
   row.Add(new Label { Text = $"{TitleFor(n.NotificationType)} · {n.CreatedAt.ToLocalTime():g} · {(n.IsRead ? "Gelesen" : "Ungelesen")}" });
   if (!n.IsRead) row.Add(Action("Als gelesen markieren", "Read_" + n.NotificationId, async () => { await api.MarkNotificationReadAsync(n.NotificationId, n.Version, lifetime.Token); await Load(); }));
   if (n.Target is not null) row.Add(Action("Fachobjekt öffnen", "Open_" + n.NotificationId, async () => {
    // If fetching the target fails, the page stays open. Navigation uses CancellationToken.None
    // because Close has already cancelled the lifetime token.
    await api.GetNotificationTargetAsync(n.NotificationId, lifetime.Token); await Close(); await navigate(n.NotificationId, CancellationToken.None); }));
   rows.Add(row);
  }
  // Clamped at zero, e.g. offset 10 goes to 0.
  if (offset > 0) rows.Add(Action("Zurück", "Previous", async () => { offset = Math.Max(0, offset - 25); await Load(); }));
  // For example, offset 25 with 25 items and a total of 60 gives 50 < 60, so Next is shown.
  if (offset + page.Items.Count < page.Total) rows.Add(Action("Weitere", "Next", async () => { offset += 25; await Load(); }));
  Show();
 }
 void Show() => Content = ShiftPlanningChrome.Wrap(new ScrollView { Content = rows }, true, Close);
 /// <summary>
 /// Unknown types fall back to a generic schedule-change title.
 /// </summary>
 static string TitleFor(string type) => type switch { "AssignmentCreated" => "Neue Zuweisung", "AssignmentRemoved" => "Zuweisung entfernt",
  "TimeApprove" or "TimeCorrectionApproved" => "Dienstzeit freigegeben", "TimeReject" => "Dienstzeit abgelehnt", "unavailable" => "Geschütztes Fachobjekt nicht mehr verfügbar", _ => "Änderung im Schichtplan" };
 /// <summary>
 /// An automatic reload happens only when no selection is pending, so a server push cannot reset
 /// what the user is choosing.
 /// </summary>
 async void Invalidated(IReadOnlyList<string> models) { if (models.Contains("notifications") && !busy && selected.Count == 0) await Run(Load); }
 async void AccessChanged(object? sender, EventArgs e)
 {
  // The token is cancelled first so any in-flight Load stops before the rows are cleared.
  lifetime.Cancel(); selected.Clear(); await MainThread.InvokeOnMainThreadAsync(async () => { rows.Clear(); state.Text = "Hinweise ausgeblendet: Zugriffsrechte geändert."; await Close(); });
 }
 async Task Close()
 {
  // The closed flag makes repeated calls no-ops. The page is popped only if it is still on the
  // modal stack.
  if (closed) return; closed = true; ShiftRefreshSession.Invalidated -= Invalidated; access.Changed -= AccessChanged; ShiftRefreshSession.FreshnessChanged -= FreshnessChanged; lifetime.Cancel();
  if (Navigation.ModalStack.Contains(this)) await Navigation.PopModalAsync(); Closed?.Invoke(this, EventArgs.Empty);
 }
 /// <summary>
 /// The back press is always consumed; it closes the page only when no action is running.
 /// </summary>
 protected override bool OnBackButtonPressed() { if (!busy) _ = Close(); return true; }
 /// <summary>
 /// Unsubscribes and cancels without setting closed, so the close path and the Closed event are not
 /// triggered here.
 /// </summary>
 protected override void OnDisappearing() { ShiftRefreshSession.Invalidated -= Invalidated; access.Changed -= AccessChanged; ShiftRefreshSession.FreshnessChanged -= FreshnessChanged; lifetime.Cancel(); base.OnDisappearing(); }
}
