/*
 * Runs the admin screen for optional external shift-planning integration sources: a paged source
 * list, one source with its health, an editor, credential rotation, and paged identity mappings
 * and unknown external identities. Every screen is built new by Form and swapped in by Show. Each
 * button handler goes through Run, which allows one action at a time, disables the controls
 * meanwhile, and turns API errors into a message or a lock-out screen. One CancellationTokenSource
 * covers every API call and is cancelled when the page closes, disappears or access changes. The
 * dirty flag tracks unsaved input and is cleared after each fresh screen.
 */
using System.Net;
using FireDB.Services;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.ShiftPlanning;

namespace FireDB.Views;

/// <summary>
/// A modal-capable page whose screens replace one another in place rather than being pushed as
/// separate pages.
/// </summary>
public sealed class ShiftIntegrationPage : ContentPage
{
    private readonly IShiftPlanningApiClient api;
    private readonly IAccessContextService access;
    /// <summary>
    /// Cancelled once and never recreated, so a closed page cannot load again; Show and Run both
    /// check it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// One label is shared by every screen, and Form moves it into the new layout.
    /// </summary>
    private readonly Label message = new();
    /// <summary>
    /// While set, further clicks are dropped, not queued.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set as soon as closing begins, so a second Close is ignored and Run neither starts nor
    /// re-enables controls.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Set by any Input text change or the Active checkbox; read only by Close and the reload
    /// buttons before they discard input.
    /// </summary>
    private bool dirty;
    private bool started;
    /// <summary>
    /// Kept as a field so that Enable, when it re-enables controls after an action, does not unlock
    /// the Active checkbox for a source without a credential.
    /// </summary>
    private bool activationAllowed;
    /// <summary>
    /// The three offsets are the paging positions sent to the server and move in fixed steps of 25.
    /// </summary>
    private int sourceOffset;
    private int mappingOffset;
    private int unknownOffset;
    private string mappingQuery = "";
    /// <summary>
    /// Holds the one-time credential entry while it is shown; Form, Close, AccessChanged and
    /// OnDisappearing blank its text.
    /// </summary>
    private Entry? secretView;
    public event EventHandler? Closed;
    /// <summary>
    /// Checked before each action and again when controls are re-enabled, so lost access leaves the
    /// screen disabled.
    /// </summary>
    private bool Allowed => access.CanAccess("firedb.shiftplanning.integration.manage");

    /// <summary>
    /// Shows a minimal screen with Close and Load until the first list arrives. The access.Changed
    /// subscription is removed again in Close and OnDisappearing.
    /// </summary>
    public ShiftIntegrationPage(IShiftPlanningApiClient api, IAccessContextService access)
    {
        this.api = api; this.access = access;
        Title = "Optionale Integrationen"; SetDynamicResource(BackgroundColorProperty, "FullscreenWindowBackground");
        var form = Form(); form.Add(Action("Laden", "Load", List)); Show(form);
        access.Changed += AccessChanged;
        // The initial load runs only on the first Loaded event.
        Loaded += async (_, _) => { if (started) return; started = true; await Run(List); };
    }

    private Button Action(string text, string id, Func<Task> action)
    {
        var b = new Button { Text = text, AutomationId = "Integration_" + id, MinimumHeightRequest = 40 };
        SemanticProperties.SetDescription(b, text);
        // Close bypasses Run, so it still works while an action is busy or after access was lost.
        b.Clicked += async (_, _) => { if (id == "Close") await Close(); else await Run(action); };
        return b;
    }

    private Entry Input(string label, string value, string id)
    {
        var e = new Entry { Placeholder = label, Text = value, AutomationId = "Integration_" + id };
        SemanticProperties.SetDescription(e, label);
        e.TextChanged += (_, _) => dirty = true;
        return e;
    }

    /// <summary>
    /// Blanks any one-time secret before its screen is replaced. The shared message label is
    /// detached from its old layout first, because a view can have only one parent.
    /// </summary>
    private VerticalStackLayout Form()
    {
        if (secretView is not null) { secretView.Text = ""; secretView = null; }
        var l = new VerticalStackLayout { Padding = 20, Spacing = 10 };
        l.Add(Action("Schließen", "Close", () => Close()));
        message.Text = "";
        (message.Parent as Layout)?.Remove(message);
        l.Add(message);
        return l;
    }

    private void Show(VerticalStackLayout form)
    {
        // Throws once the page is cancelled, so results that arrive late are never drawn. Run
        // swallows that exception.
        lifetime.Token.ThrowIfCancellationRequested();
        Content = new ScrollView { Content = form };
    }

    private void Enable(bool enabled)
    {
        // Only direct children of the panel are touched. Close stays enabled. The Active checkbox
        // is enabled only when activationAllowed is also true.
        if (Content is not ScrollView { Content: VerticalStackLayout panel }) return;
        foreach (var item in panel.Children.OfType<VisualElement>())
            if (item.AutomationId != "Integration_Close")
                item.IsEnabled = enabled && (item.AutomationId != "Integration_Active" || activationAllowed);
    }

    /// <summary>
    /// Navigation inside an action (List, Detail, Mappings) is called directly, not through Run, so
    /// busy does not block it. Errors are mapped as follows: 401, 403 and 404 replace the screen
    /// and drop unsaved input. A 409 keeps the inputs and asks for a reload. Other API errors show
    /// the ReasonCode, and any other failure shows a connection message.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        if (busy || closing || !Allowed || lifetime.IsCancellationRequested) return;
        busy = true; Enable(false);
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (ShiftPlanningApiException e) when (e.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        { var f = Form(); f.Add(new Label { Text = "Die Integration ist nicht mehr sichtbar oder freigegeben." }); Show(f); dirty = false; }
        catch (ShiftPlanningApiException e) { message.Text = e.StatusCode == HttpStatusCode.Conflict ? "Der Stand wurde geändert. Eingaben bleiben erhalten; bitte den aktuellen Stand laden." : "Die Änderung wurde abgelehnt: " + e.ReasonCode; }
        catch (Exception) { message.Text = "Verbindung fehlgeschlagen. Bitte erneut laden."; }
        finally { busy = false; if (!closing) Enable(Allowed); }
    }

    /// <summary>
    /// Previous appears when the server offset is above 0, and Next when Offset plus the item count
    /// is below Total. For example, with Total 60 and offset 50 there are 10 items; 50+10 is not
    /// below 60, so there is no Next, and Previous moves to 25.
    /// </summary>
    private async Task List()
    {
        var rows = await api.GetIntegrationSourcesAsync(sourceOffset, lifetime.Token);
        var l = Form();
        l.Add(new Label { Text = "FireDB bleibt die führende Datenquelle. Externe Meldungen sind optionale Hinweise und ändern keine Besetzung." });
        l.Add(Action("Quelle hinzufügen", "New", () => Edit(null)));
        foreach (var row in rows.Items) l.Add(Action($"{row.DisplayName} · {(row.IsActive ? "aktiv" : "deaktiviert")} · {row.AdapterKey} {row.AdapterVersion}", row.SourceId.ToString(), () => Detail(row.SourceId)));
        if (rows.Offset > 0) l.Add(Action("Vorherige Quellen", "Previous", async () => { sourceOffset = Math.Max(0, sourceOffset - 25); await List(); }));
        if (rows.Offset + rows.Items.Count < rows.Total) l.Add(Action("Weitere Quellen", "Next", async () => { sourceOffset += 25; await List(); }));
        if (rows.Total == 0) l.Add(new Label { Text = "Keine Integration konfiguriert. Der Schichtplan funktioniert vollständig ohne externe Daten." });
        Show(l); dirty = false;
    }

    /// <summary>
    /// Source and health are fetched one after the other before the screen changes, so a failure in
    /// either leaves the previous screen in place.
    /// </summary>
    private async Task Detail(Guid id)
    {
        var row = await api.GetIntegrationSourceAsync(id, lifetime.Token);
        var health = await api.GetIntegrationHealthAsync(id, lifetime.Token);
        var l = Form();
        l.Add(Action("Quellen", "Sources", List));
        l.Add(new Label { Text = $"{row.DisplayName} · Station {row.StationId}\n{row.AdapterKey} · Version {row.AdapterVersion}\n{(row.IsActive ? "Aktiv" : "Deaktiviert")} · Credential {(row.CredentialPresent ? "vorhanden" : "nicht vorhanden")}\nEreignis: {string.Join(", ", row.AllowedEventTypes)}\nAktualitätsgrenze {row.FreshnessSeconds} Sekunden · Priorität {row.Priority} (kleiner zuerst)\nHealth: {health.AdapterHealth} · letzter Eingang {health.LastSuccessAt:dd.MM.yyyy HH:mm zzz}\nFehler: {health.LastErrorCode ?? "keiner"}" });
        l.Add(Action("Quelle bearbeiten", "Edit", () => Edit(row)));
        l.Add(Action("Credential erzeugen / rotieren", "Rotate", async () =>
        {
            if (!await DisplayAlert("Credential rotieren", "Das bisherige Credential wird sofort ungültig. Das neue Geheimnis wird nur einmal angezeigt.", "Rotieren", "Abbrechen")) return;
            // The version read here is sent with the rotation; a 409 from a concurrent change ends
            // up as Run's conflict message. The secret reaches the UI only through this callback.
            await api.RotateIntegrationCredentialAsync(id, row.Version, async (secret, generation) =>
        {
            // The callback can run after the page closed or access changed, so it checks both
            // conditions before it shows the secret.
            lifetime.Token.ThrowIfCancellationRequested();
            if (!Allowed) return;
            var oneTime = Form(); oneTime.Add(new Label { Text = $"Credentialgeneration {generation}. Jetzt sicher übernehmen; nach Schließen wird es nicht erneut angezeigt." });
            secretView = new Entry { Text = secret, IsReadOnly = true, AutomationId = "Integration_OneTimeCredential" };
            SemanticProperties.SetDescription(secretView, "Einmaliges Integrationscredential"); oneTime.Add(secretView); oneTime.Add(Action("Übernommen – zurück zur Quelle", "CredentialDone", () => Detail(id))); Show(oneTime);
            await Task.CompletedTask;
        }, lifetime.Token);
        }));
        // Paging and the search text reset, so the mapping list always opens on its first
        // unfiltered page.
        l.Add(Action("Identity-Mappings", "Mappings", () => { mappingOffset = 0; mappingQuery = ""; return Mappings(id); }));
        l.Add(Action("Unbekannte Identitäten", "Unknown", () => { unknownOffset = 0; return Unknown(id); }));
        l.Add(Action("Aktualisieren", "Refresh", () => Detail(id)));
        Show(l); dirty = false;
    }

    /// <summary>
    /// A new source gets its id from the client, a station that stays editable, 300 seconds and
    /// priority 100 as defaults, and version 0 on save. The station of an existing source is
    /// read-only. Because of "row is not null &amp;&amp; active.IsChecked", a new source is always
    /// saved inactive.
    /// </summary>
    private Task Edit(ShiftIntegrationSource? row)
    {
        activationAllowed = row?.CredentialPresent == true;
        var l = Form();
        var id = row?.SourceId ?? Guid.NewGuid();
        var name = Input("Anzeigename", row?.DisplayName ?? "", "Name");
        var station = Input("Stations-ID", row?.StationId.ToString() ?? "", "Station"); station.IsReadOnly = row is not null;
        var fresh = Input("Aktualitätsgrenze in Sekunden", (row?.FreshnessSeconds ?? 300).ToString(), "Freshness"); fresh.Keyboard = Keyboard.Numeric;
        var priority = Input("Priorität – kleinere Zahl zuerst", (row?.Priority ?? 100).ToString(), "Priority"); priority.Keyboard = Keyboard.Numeric;
        var active = new CheckBox { IsChecked = row?.IsActive == true, IsEnabled = row?.CredentialPresent == true, AutomationId = "Integration_Active" };
        active.CheckedChanged += (_, _) => dirty = true;
        SemanticProperties.SetDescription(active, "Integration aktivieren");
        l.Add(name); l.Add(station); l.Add(new Label { Text = "Adapter: firedb.universal · Version 1 · member_availability.v1. Keine Herstellerverbindung." }); l.Add(fresh); l.Add(priority); l.Add(new Label { Text = "Aktiv (Credential erforderlich)" }); l.Add(active);
        l.Add(Action("Speichern", "Save", async () =>
        {
            // The valid ranges are: station above 0, 30–86400 seconds, priority 0–10000. For
            // example, a freshness value of 20 fails, and nothing is sent.
            if (string.IsNullOrWhiteSpace(name.Text) || !int.TryParse(station.Text, out var s) || s <= 0 || !int.TryParse(fresh.Text, out var age) || age is < 30 or > 86400 || !int.TryParse(priority.Text, out var rank) || rank is < 0 or > 10000)
            { message.Text = "Anzeigename, gültige Stations-ID, 30–86400 Sekunden und Priorität 0–10000 eingeben."; return; }
            var requested = new ShiftIntegrationSourceWrite(id, name.Text.Trim(), s, row?.AdapterKey ?? "firedb.universal", row?.AdapterVersion ?? "1", row is not null && active.IsChecked, ["member_availability.v1"], age, rank);
            var saved = await api.SaveIntegrationSourceAsync(requested, row?.Version ?? 0, lifetime.Token); dirty = false; await Detail(saved.SourceId);
        }));
        // Asks only when there is unsaved input. An unsaved new source has nothing to reload, so
        // the button returns to the list.
        l.Add(Action("Aktuellen Stand laden", "Reload", async () => { var proceed = !dirty || await DisplayAlert("Eingaben verwerfen?", "Ungespeicherte Eingaben werden verworfen.", "Laden", "Abbrechen"); if (proceed) { dirty = false; if (row is null) await List(); else await Detail(id); } }));
        Show(l); dirty = false;
        return Task.CompletedTask;
    }

    private async Task Mappings(Guid source)
    {
        // The query is the stored mappingQuery; text typed in the search box takes effect only
        // when Suchen is pressed.
        var rows = await api.GetIntegrationMappingsAsync(source, mappingQuery, mappingOffset, lifetime.Token);
        var l = Form(); l.Add(Action("Zur Quelle", "Source", () => Detail(source)));
        var search = Input("Externe Identity suchen", mappingQuery, "MappingSearch"); l.Add(search);
        l.Add(Action("Suchen", "Search", async () => { mappingQuery = search.Text ?? ""; mappingOffset = 0; await Mappings(source); }));
        l.Add(Action("Mapping hinzufügen", "NewMapping", () => Mapping(source, null, null)));
        foreach (var m in rows.Items) l.Add(Action($"{m.ExternalSubjectId} → {m.MemberId} · {(m.IsActive ? "aktiv" : "entfernt")}", "Map_" + m.MappingId, () => Mapping(source, m, null)));
        if (rows.Offset > 0) l.Add(Action("Vorherige Mappings", "PreviousMappings", async () => { mappingOffset = Math.Max(0, mappingOffset - 25); await Mappings(source); }));
        if (rows.Offset + rows.Items.Count < rows.Total) l.Add(Action("Weitere Mappings", "NextMappings", async () => { mappingOffset += 25; await Mappings(source); }));
        Show(l); dirty = false;
    }

    /// <summary>
    /// The external value prefills the identity when the screen is opened from an unknown entry.
    /// For an existing mapping the identity is read-only and only the member can change.
    /// </summary>
    private Task Mapping(Guid source, ShiftIntegrationMapping? row, string? external)
    {
        var l = Form();
        var id = row?.MappingId ?? Guid.NewGuid();
        l.Add(new Label { Text = "Explizite Zuordnung zu einem vorhandenen aktiven QUAVIVEL-Mitglied derselben Station. Keine automatische Namens-, E-Mail- oder Telefonzuordnung. Eine Änderung entfernt den bisherigen Zusatzstatus bis zur nächsten neuen Meldung." });
        var identity = Input("Externe Identity", row?.ExternalSubjectId ?? external ?? "", "ExternalIdentity"); identity.IsReadOnly = row is not null;
        var member = Input("QUAVIVEL-Mitglied-ID", row?.MemberId.ToString() ?? "", "MemberId");
        l.Add(identity); l.Add(member);
        l.Add(Action("Mapping speichern", "SaveMapping", async () =>
        {
            if (!Guid.TryParse(member.Text, out var mid) || string.IsNullOrWhiteSpace(identity.Text)) { message.Text = "Externe Identity und vorhandene QUAVIVEL-Mitglied-ID eingeben."; return; }
            // Asks for confirmation only when an existing mapping points to a different member.
            if (row is not null && row.MemberId != mid && !await DisplayAlert("Zuordnung ändern?", "Der bisherige externe Zusatzstatus wird entfernt. Historische Eingänge werden nicht neu zugeordnet.", "Ändern", "Abbrechen")) return;
            await api.SaveIntegrationMappingAsync(source, new ShiftIntegrationMappingWrite(id, identity.Text.Trim(), mid), row?.Version ?? 0, lifetime.Token); dirty = false; await Mappings(source);
        }));
        // Offered only for active mappings, and sends the loaded version.
        if (row is { IsActive: true }) l.Add(Action("Mapping entfernen", "RemoveMapping", async () => { if (!await DisplayAlert("Mapping entfernen?", "Der Zusatzstatus wird entfernt. Die Eingangsbelege bleiben erhalten.", "Entfernen", "Abbrechen")) return; await api.RemoveIntegrationMappingAsync(source, id, row.Version, lifetime.Token); dirty = false; await Mappings(source); }));
        l.Add(Action("Aktuelle Mappings laden", "ReloadMappings", async () => { var proceed = !dirty || await DisplayAlert("Eingaben verwerfen?", "Ungespeicherte Eingaben verwerfen?", "Laden", "Abbrechen"); if (proceed) await Mappings(source); }));
        Show(l); dirty = false;
        return Task.CompletedTask;
    }

    private async Task Unknown(Guid source)
    {
        var rows = await api.GetIntegrationUnknownAsync(source, unknownOffset, lifetime.Token);
        var l = Form(); l.Add(Action("Zur Quelle", "UnknownSource", () => Detail(source)));
        l.Add(new Label { Text = "Historisch unbekannte Identitäten erzeugen keine Mitgliedsverfügbarkeit. Ein Mapping verarbeitet alte Eingänge nicht rückwirkend." });
        // Choosing an entry opens a new mapping with that external identity already filled in.
        foreach (var i in rows.Items) l.Add(Action($"{i.ExternalSubjectId} · {i.Events} Eingänge · {i.LastReceivedAt:dd.MM.yyyy HH:mm zzz}", "Unknown_" + i.ExternalSubjectId, () => Mapping(source, null, i.ExternalSubjectId)));
        if (rows.Offset > 0) l.Add(Action("Vorherige Eingänge", "PreviousUnknown", async () => { unknownOffset = Math.Max(0, unknownOffset - 25); await Unknown(source); }));
        if (rows.Offset + rows.Items.Count < rows.Total) l.Add(Action("Weitere Eingänge", "NextUnknown", async () => { unknownOffset += 25; await Unknown(source); }));
        Show(l); dirty = false;
    }

    /// <summary>
    /// closing is set before the dialog, so repeated back or close presses during the prompt are
    /// ignored. If the user stays and the page was not cancelled meanwhile, closing is reset. A
    /// cancellation during the dialog closes the page anyway.
    /// </summary>
    private async Task Close(bool force = false)
    {
        if (closing) return;
        closing = true;
        if (!force && dirty && !await DisplayAlert("Eingaben verwerfen?", "Ungespeicherte Änderungen verwerfen?", "Schließen", "Zurück") && !lifetime.IsCancellationRequested) { closing = false; return; }
        // Cancellation comes first, so in-flight calls cannot redraw the page. The secret is then
        // blanked, the page unsubscribes from access.Changed, Closed is raised and the modal is
        // popped.
        lifetime.Cancel();
        if (secretView is not null) secretView.Text = "";
        access.Changed -= AccessChanged;
        Content = null;
        Closed?.Invoke(this, EventArgs.Empty);
        if (Navigation.ModalStack.Contains(this)) await Navigation.PopModalAsync();
    }

    /// <summary>
    /// Cancels right away on the raising thread. The UI work is marshalled to the main thread, and
    /// force skips the unsaved-input prompt.
    /// </summary>
    private void AccessChanged(object? sender, EventArgs e)
    {
        lifetime.Cancel();
        MainThread.BeginInvokeOnMainThread(async () => { if (secretView is not null) secretView.Text = ""; Content = null; await Close(force: true); });
    }

    /// <summary>
    /// Returning true suppresses the default back navigation; Close handles the prompt and the
    /// modal pop.
    /// </summary>
    protected override bool OnBackButtonPressed() { _ = Close(); return true; }

    /// <summary>
    /// Does the same cleanup for any other way the page leaves view. Closed is raised here only if
    /// Close has not already raised it, so popping through Close does not raise it twice.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        lifetime.Cancel();
        if (secretView is not null) secretView.Text = "";
        access.Changed -= AccessChanged;
        if (!closing) { closing = true; Closed?.Invoke(this, EventArgs.Empty); }
    }
}
