/*
 * Reads and edits the formal tender details of a procurement solicitation draft, with one tab-like
 * section shown at a time. Each section renderer builds input controls from the JSON draft state,
 * marks the view dirty when a control changes, and stores a closure in pendingFormalUpdate. That
 * closure reads the controls' current values and passes them to FormalUpdate. FlushFormalAsync
 * runs the closure and saves the result through SaveFormal before the section changes, so unsaved
 * edits are sent once per switch instead of once per keystroke. Missing JSON properties give empty
 * lists or fall back to stored values instead of failing.
 */
using System.Text.Json;
using FireDB.PIM.Controls;
using FireDB.Shared.DTOs.Procurement;
using Microsoft.Maui.Layouts;

namespace FireDB.PIM.Views;

public sealed partial class ProcurementResourceDetailView : ProcurementViewBase
{
    /// <summary>
    /// Turns each object in state.package[key] into a name-to-value map. Numbers become decimal, or
    /// their text if they don't fit a decimal. JSON booleans become bool and JSON null becomes
    /// null. Strings, objects and arrays become their ToString text, which is raw JSON for objects
    /// and arrays. If a property name repeats, the later value wins. Each array element must be an
    /// object, because EnumerateObject throws on anything else.
    /// </summary>
    private static List<Dictionary<string, object?>> FormalItems(JsonElement? state, string key)
    {
        var items = new List<Dictionary<string, object?>>();
        // A null state, a missing package or key, or a non-array value all give an empty list
        // rather than an error.
        if (state is not { } root || !root.TryGetProperty("package", out var package) ||
            !package.TryGetProperty(key, out var source) || source.ValueKind != JsonValueKind.Array) return items;
        foreach (var item in source.EnumerateArray())
        {
            var dict = new Dictionary<string, object?>();
            foreach (var property in item.EnumerateObject()) dict[property.Name] = property.Value.ValueKind switch
            {
                JsonValueKind.Number => property.Value.TryGetDecimal(out var d) ? d : property.Value.ToString(),
                JsonValueKind.True => true, JsonValueKind.False => false, JsonValueKind.Null => null,
                _ => property.Value.ToString()
            };
            items.Add(dict);
        }
        return items;
    }

    /// <summary>
    /// Reads state.package[key] as a list of strings, turning JSON null entries into "". A missing
    /// path or a non-array value gives an empty list.
    /// </summary>
    private static List<string> FormalStrings(JsonElement? state, string key)
        => state is { } root && root.TryGetProperty("package", out var package) && package.TryGetProperty(key, out var source) && source.ValueKind == JsonValueKind.Array
            ? source.EnumerateArray().Select(x => x.GetString() ?? "").ToList()
            : [];

    /// <summary>
    /// Builds a full draft update. Values the calling section passes take priority, and every other
    /// field keeps what the workspace and stored state already hold. Each renderer passes only the
    /// arguments for its own section, so the other list arguments stay null.
    /// </summary>
    private SolicitationDraftUpdateDto FormalUpdate(
        JsonElement workspace,
        JsonElement? state,
        DateTimeOffset? deadline = null,
        ProcurementMemberCatalogItemDto? contact = null,
        string? contactEmail = null,
        string? contactPhone = null,
        IReadOnlyList<string>? submission = null,
        string? other = null,
        IReadOnlyList<string>? publication = null,
        IReadOnlyList<IReadOnlyDictionary<string, object?>>? eligibility = null,
        IReadOnlyList<IReadOnlyDictionary<string, object?>>? exclusions = null,
        IReadOnlyList<IReadOnlyDictionary<string, object?>>? awards = null,
        IReadOnlyList<IReadOnlyDictionary<string, object?>>? terms = null)
    {
        // When "package" or "contact" is absent, default gives ValueKind Undefined, and the
        // lookups below then fall back to their defaults.
        var package = state is { } root && root.TryGetProperty("package", out var p) ? p : default;
        var existingContact = state is { } root2 && root2.TryGetProperty("contact", out var c) ? c : default;
        // The stored deadline is parsed with the invariant culture and round-trip kind, and
        // becomes null if it cannot be parsed. It is used only when no new deadline is passed in.
        var currentDeadline = DateTimeOffset.TryParse(String(workspace, "deadline", ""), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var started) ? (DateTimeOffset?)started : null;
        Guid? memberId = null;
        if (existingContact.ValueKind == JsonValueKind.Object && existingContact.TryGetProperty("memberId", out var storedMember) && Guid.TryParse(storedMember.GetString(), out var storedParsedMember)) memberId = storedParsedMember;
        // A null contact argument, including "no member picked" from the deadline section, falls
        // back to the catalog member whose Id matches the stored memberId.
        contact ??= operationalCatalog?.Members.FirstOrDefault(x => x.Id == memberId);
        // GetProperty and GetInt32 throw unless the workspace has an integer rowVersion, so the
        // workspace must carry one.
        var rowVersion = workspace.GetProperty("rowVersion").GetInt32();
        // For phone and email, an explicit argument wins, then the chosen member's value, then the
        // stored contact. An Entry's empty text is "" rather than null, so a cleared field is sent
        // as "" and does not fall back to the member's value.
        return new(rowVersion, String(workspace, "title", ""), String(workspace, "description", ""), deadline ?? currentDeadline,
            contact?.Name ?? String(existingContact, "name", ""), null, contact?.Id ?? memberId, contactPhone ?? contact?.Phone ?? String(existingContact, "phone", ""), contactEmail ?? contact?.Email ?? String(existingContact, "email", ""),
            Package<string>(package, "submissionMethod"), Package<string>(package, "publicationChannel"), Package<string>(package, "eligibilityRequirements"), Package<string>(package, "awardCriteria"), Package<string>(package, "contractTerms"), Package<string>(package, "standardTexts"), Package<string>(package, "additionalInformation"),
            submission, other, publication, eligibility, exclusions, awards, terms);
    }

    /// <summary>
    /// A new Guid is created for every call, so a retry after a failure sends a different one. The
    /// view reloads only after a successful command.
    /// </summary>
    private async Task<bool> SaveFormal(JsonElement workspace, SolicitationDraftUpdateDto update)
    {
        var ok = await RunCommandAsync("Ausschreibungsangaben konnten nicht gespeichert werden", () => operations.UpdateSolicitationDraftAsync(id, update, Guid.NewGuid()));
        if (!ok) return false;
        await ReloadAsync();
        return true;
    }

    /// <summary>
    /// Returns true when there is nothing to save, so callers can go ahead.
    /// </summary>
    private async Task<bool> FlushFormalAsync()
    {
        if (pendingFormalUpdate is null || !formalDirty) return true;
        // The pending state is cleared before the await. A second click during the save then finds
        // nothing to flush and does not save the same edits twice.
        var update = pendingFormalUpdate;
        pendingFormalUpdate = null;
        formalDirty = false;
        // The closure runs now, so it reads the controls as they are at flush time, not as they
        // were when they changed.
        var saved = await SaveFormal(solicitationWorkspace.GetValueOrDefault(), update());
        if (!saved)
        {
            // On failure the closure and dirty flag are put back, so the next section switch tries
            // the same save again.
            pendingFormalUpdate = update;
            formalDirty = true;
        }
        else pendingFormalUpdate = null;
        return saved;
    }

    private void RenderFormalRequirements(JsonElement workspace)
    {
        var state = FormalDraftState(workspace);
        var nav = new FlexLayout { Direction = FlexDirection.Row, Wrap = FlexWrap.Wrap };
        // These strings must match the formalSection comparisons below exactly. Any name that
        // matches none of them, such as "Standardtexte", shows the placeholder at the end.
        string[] sections = ["Frist & Kontakt", "Angebotsabgabe", "Bekanntmachung", "Eignung & Ausschluss", "Zuschlagskriterien", "Vertragsbedingungen", "Standardtexte"];
        foreach (var name in sections)
        {
            var button = InventoryVisual.Action(name, false, false);
            button.BackgroundColor = Color.FromArgb(name == formalSection ? "#1D4ED8" : "#F3F4F6");
            button.TextColor = Color.FromArgb(name == formalSection ? "#FFFFFF" : "#111827");
            button.Clicked += async (_, _) =>
            {
                // Clicking the active section does nothing. For any other section, a failed save
                // leaves the user on the current section with their edits kept.
                if (name == formalSection) return;
                if (!await FlushFormalAsync()) return;
                formalSection = name;
                Render();
            };
            nav.Add(button);
        }
        Body.Add(nav);
        var readiness = new InventorySection("Ausgabebereitschaft", "Alle Angaben werden versioniert gespeichert. Rot markierte Punkte verhindern die verbindliche Ausgabe; Standardtexte bleiben in dieser Phase bewusst in Arbeit.");
        // A check counts as met only when "complete" is the JSON literal true. The label falls
        // back to "Prüfpunkt", and a non-blank detail is appended after a dash.
        if (state is { } root && root.TryGetProperty("checks", out var checks) && checks.ValueKind == JsonValueKind.Array)
            foreach (var check in checks.EnumerateArray())
                readiness.Fields.Add(new InventoryFieldDisplay(check.TryGetProperty("complete", out var complete) && complete.ValueKind == JsonValueKind.True ? "✓ Erfüllt" : "✕ Offen", (check.TryGetProperty("label", out var label) ? label.GetString() ?? "Prüfpunkt" : "Prüfpunkt") + (check.TryGetProperty("detail", out var detail) && !string.IsNullOrWhiteSpace(detail.GetString()) ? " – " + detail.GetString() : "")));
        Body.Add(readiness);
        if (formalSection == "Frist & Kontakt") { RenderFormalDeadlineContact(workspace, state); return; }
        if (formalSection == "Angebotsabgabe") { RenderFormalSubmission(workspace, state); return; }
        if (formalSection == "Bekanntmachung") { RenderFormalPublication(workspace, state); return; }
        if (formalSection == "Eignung & Ausschluss") { RenderFormalList(workspace, state, "Eignungsanforderungen", "eligibilityItems", false, false); RenderFormalList(workspace, state, "Ausschlussgründe", "exclusionItems", false, false); return; }
        if (formalSection == "Zuschlagskriterien") { RenderFormalList(workspace, state, "Zuschlagskriterien", "awardCriteriaItems", true, false); return; }
        if (formalSection == "Vertragsbedingungen") { RenderFormalList(workspace, state, "Vertragsbedingungen", "contractTermItems", false, true); return; }
        Body.Add(new InventorySection("Standardtexte und Quellen – Work in Progress", "Der künftige zentrale Standardtext-Katalog wird hier versionierte Bundes-, Landes- und lokale Texte bereitstellen. Dieser Punkt blockiert die aktuelle Ausschreibung nicht."));
    }

    private void RenderFormalDeadlineContact(JsonElement workspace, JsonElement? state)
    {
        var section = new InventorySection("Angebotsfrist und Kontaktstelle", "Die Frist bezeichnet den spätesten Eingang des Angebots. Änderungen werden gesammelt und beim Wechsel des Bereichs oder Verlassen der Seite gespeichert.");
        // Unlike FormalUpdate, this parses with the current culture. A missing or unreadable
        // deadline shows as now plus 14 days in local time.
        var local = (DateTimeOffset.TryParse(workspace.GetProperty("deadline").ToString(), out var parsed) ? parsed : DateTimeOffset.Now.AddDays(14)).ToLocalTime();
        var date = new DatePicker { Date = local.LocalDateTime.Date, BackgroundColor = Colors.White };
        // The picker items are "00" to "23" and "00" to "59" in order, so each index equals its
        // hour or minute value.
        var hour = new Picker { Title = "Stunde", ItemsSource = Enumerable.Range(0, 24).Select(x => x.ToString("00")).ToList(), SelectedIndex = local.Hour, BackgroundColor = Colors.White, MinimumHeightRequest = 48 };
        var minute = new Picker { Title = "Minute", ItemsSource = Enumerable.Range(0, 60).Select(x => x.ToString("00")).ToList(), SelectedIndex = local.Minute, BackgroundColor = Colors.White, MinimumHeightRequest = 48 };
        var time = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(110), new ColumnDefinition(110) }, ColumnSpacing = 8 };
        time.Add(date); time.Add(hour, 1); time.Add(minute, 2);
        section.Fields.Add(new InventoryFieldDisplay("Verbindliche Angebotsfrist", local.LocalDateTime.ToString("g")));
        section.Fields.Add(time);
        var members = operationalCatalog?.Members ?? [];
        var picker = new Picker { Title = "Ansprechpartner auswählen", BackgroundColor = Colors.White, MinimumHeightRequest = 48, ItemsSource = members.Select(x => x.Name).ToList() };
        Guid? selectedId = null;
        JsonElement existingContact = default;
        // The out parameter is set to default when "contact" is missing. The ValueKind checks on
        // email and phone below rely on this.
        if (state is { } root && root.TryGetProperty("contact", out existingContact) && existingContact.ValueKind == JsonValueKind.Object && existingContact.TryGetProperty("memberId", out var id) && Guid.TryParse(id.GetString(), out var parsedId)) selectedId = parsedId;
        // FindIndex returns -1 when no member matches, including when selectedId is null, so the
        // picker then shows no selection.
        picker.SelectedIndex = Math.Max(-1, members.ToList().FindIndex(x => x.Id == selectedId));
        var email = new Entry { Placeholder = "E-Mail-Adresse", BackgroundColor = Colors.White, Keyboard = Keyboard.Email, Text = existingContact.ValueKind == JsonValueKind.Object && existingContact.TryGetProperty("email", out var mail) ? mail.GetString() : null };
        var phone = new Entry { Placeholder = "Telefonnummer", BackgroundColor = Colors.White, Keyboard = Keyboard.Telephone, Text = existingContact.ValueKind == JsonValueKind.Object && existingContact.TryGetProperty("phone", out var tel) ? tel.GetString() : null };
        section.Fields.Add(picker); section.Fields.Add(email); section.Fields.Add(phone);
        var hint = new Label { Text = "Noch nicht gespeicherte Änderungen werden beim Bereichswechsel oder Verlassen der Seite übernommen.", TextColor = Color.FromArgb("#4B5563") };
        section.Fields.Add(hint);
        // Every control only sets the dirty flag. Nothing is saved until FlushFormalAsync runs.
        date.DateSelected += delegate { formalDirty = true; };
        hour.SelectedIndexChanged += delegate { formalDirty = true; };
        minute.SelectedIndexChanged += delegate { formalDirty = true; };
        email.TextChanged += delegate { formalDirty = true; };
        phone.TextChanged += delegate { formalDirty = true; };
        picker.SelectedIndexChanged += delegate { formalDirty = true; };
        pendingFormalUpdate = () =>
        {
            var nativeDate = DateOnly.FromDateTime(date.Date!.Value.Date);
            // With no hour or minute selected, the time part is 0.
            var nativeTime = new TimeOnly(hour.SelectedIndex < 0 ? 0 : Convert.ToInt32(hour.SelectedItem), minute.SelectedIndex < 0 ? 0 : Convert.ToInt32(minute.SelectedItem));
            var nativeLocal = nativeDate.ToDateTime(nativeTime);
            var localZone = TimeZoneInfo.Local;
            // The offset is the zone's base offset, plus exactly one hour when the chosen local
            // time is in daylight saving time. For example, a summer date in a zone with base
            // +01:00 gives +02:00.
            var offset = localZone.IsDaylightSavingTime(nativeLocal) ? localZone.BaseUtcOffset.Add(TimeSpan.FromHours(1)) : localZone.BaseUtcOffset;
            var nativeDeadline = new DateTimeOffset(nativeLocal, offset);
            // The picker's items were built from members in the same order, so its index points
            // straight into members.
            ProcurementMemberCatalogItemDto? nativeMember = picker.SelectedIndex >= 0 ? members[picker.SelectedIndex] : null;
            return FormalUpdate(workspace, state, nativeDeadline, nativeMember, email.Text, phone.Text);
        };
        Body.Add(section);
    }

    private void RenderFormalSubmission(JsonElement workspace, JsonElement? state)
    {
        // Stored methods match the fixed options without regard to case. Stored values that match
        // no option get no checkbox and are left out of the next save.
        var selected = FormalStrings(state, "submissionMethods").ToHashSet(StringComparer.OrdinalIgnoreCase);
        var section = new InventorySection("Form der Angebotsabgabe", "Elektronische Übermittlung ist der Regelfall. Weitere zugelassene Wege werden ausdrücklich dokumentiert.");
        var other = new Entry { BackgroundColor = Colors.White, Placeholder = "Sonstige Abgabeform beschreiben", Text = state is { } root && root.TryGetProperty("package", out var p) && p.TryGetProperty("submissionOther", out var o) ? o.GetString() : null };
        var boxes = new List<CheckBox>();
        string[] options = ["E-Mail", "Post", "Persönliche Abgabe", "Ausschreibungsportal", "Sonstige"];
        foreach (var option in options)
        {
            var box = new CheckBox { IsChecked = selected.Contains(option) };
            box.CheckedChanged += (_, _) => formalDirty = true;
            boxes.Add(box);
            section.Fields.Add(new HorizontalStackLayout { Spacing = 8, Children = { box, new Label { Text = option, VerticalTextAlignment = TextAlignment.Center } } });
        }
        other.TextChanged += (_, _) => formalDirty = true;
        section.Fields.Add(other);
        pendingFormalUpdate = () =>
        {
            // Pairs each checkbox with the option at the same index, so the saved methods keep the
            // order of the options list.
            var values = boxes.Select((x, i) => (box: x, option: options[i])).Where(x => x.box.IsChecked).Select(x => x.option).ToArray();
            return FormalUpdate(workspace, state, submission: values, other: other.Text);
        };
        Body.Add(section);
    }

    private void RenderFormalPublication(JsonElement workspace, JsonElement? state)
    {
        var values = FormalStrings(state, "publicationDetails");
        while (values.Count < 5) values.Add("");
        var section = new InventorySection("Bekanntmachung und Übermittlung", "Mindestens eine konkrete Angabe ist erforderlich, z. B. Plattform/Empfängerkreis, Bekanntmachungsreferenz, Veröffentlichungszeitraum, Abrufadresse oder Kommunikationsweg.");
        var entries = new List<Entry>();
        for (var i = 0; i < values.Count; i++)
        {
            var entry = new Entry { Text = values[i], Placeholder = $"Angabe {i + 1}", BackgroundColor = Colors.White }; entry.TextChanged += (_, _) => formalDirty = true; entries.Add(entry); section.Fields.Add(entry);
        }
        // Each entry is trimmed and null becomes "". Blank entries stay in the array, so the saved
        // list has as many items as there are inputs.
        pendingFormalUpdate = () => FormalUpdate(workspace, state, publication: entries.Select(x => x.Text?.Trim() ?? "").ToArray());
        Body.Add(section);
    }
}
