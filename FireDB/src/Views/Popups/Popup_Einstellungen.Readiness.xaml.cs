/*
 * Shows and edits the production-readiness state held in the `readiness` field of the settings
 * popup. PopulateReadiness rebuilds the gate cards, configuration inputs, deferral texts, DSFA
 * switches, state picker and approval cards from that object. The save, approve and return
 * handlers each send data to `apiClient`, replace `readiness` with the object the server returns,
 * and then repopulate, so the screen always reflects the latest server answer. The candidate
 * detail and gate help views share one panel that is shown and then scrolled into view.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using FireDB.Shared.DTOs.Auth;
using FireDB.Shared.DTOs.Platform;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using System.Text.Json;
using System.Text.Json.Nodes;
using FireDB.Converters;

namespace FireDB.Views.Popups;

public partial class Popup_Einstellungen : Popup<bool>
{
    /// <summary>
    /// Returns the configuration value only when it is a JSON string; a missing key, a null
    /// `readiness` or any other JSON kind gives null.
    /// </summary>
    private string? ConfigText(string key) =>
        readiness?.Configuration.TryGetValue(key, out var value) == true && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// True only when the key exists, holds a JSON boolean and that boolean is true; missing keys
    /// and non-boolean values count as false.
    /// </summary>
    private bool ConfigBool(string key) =>
        readiness?.Configuration.TryGetValue(key, out var value) == true && value.ValueKind is JsonValueKind.True or JsonValueKind.False && value.GetBoolean();
    /// <summary>
    /// Falls back when the key is missing or the value does not fit a 32-bit integer, for example a
    /// string "15" or 15.5 both yield the fallback.
    /// </summary>
    private int ConfigInt(string key, int fallback) =>
        readiness?.Configuration.TryGetValue(key, out var value) == true && value.TryGetInt32(out var parsed) ? parsed : fallback;
    /// <summary>
    /// Looks up `operationalDeferrals.&lt;key&gt;` and returns it only when both the container and
    /// the entry are JSON objects, so callers can read properties without kind checks.
    /// </summary>
    private JsonElement? Deferral(string key)
    {
        // Each check must hold in order; a non-object `operationalDeferrals` or entry yields null
        // instead of a property lookup on the wrong kind.
        if (readiness?.Configuration.TryGetValue("operationalDeferrals", out var obj) != true || obj.ValueKind != JsonValueKind.Object
            || !obj.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Object) return null;
        return value;
    }
    /// <summary>
    /// Builds the deferral sentence shown under the monitoring and backup sections, with "not
    /// deferred, still a blocker" unless the entry has `accepted` set.
    /// </summary>
    private string DeferralStatus(string key)
    {
        var value = Deferral(key);
        if (value is null || !value.Value.TryGetProperty("accepted", out var accepted) || !accepted.GetBoolean())
            return "Nicht zurückgestellt – fehlende externe Installation bleibt ein Blocker.";
        // Actor and date are both optional; for example actor "A" with a parsable `decidedAtUtc`
        // gives "Bewusst zurückgestellt durch A am <local short date/time>.", and with neither it
        // is just "Bewusst zurückgestellt.".
        var actor = value.Value.TryGetProperty("actorName", out var actorValue) ? actorValue.GetString() : null;
        // The UTC timestamp is parsed and converted to the device's local time before formatting
        // with the short "g" pattern; an unparsable string drops the date part.
        var decided = value.Value.TryGetProperty("decidedAtUtc", out var decidedValue)
            && DateTimeOffset.TryParse(decidedValue.GetString(), out var parsed) ? parsed.LocalDateTime.ToString("g") : null;
        return "Bewusst zurückgestellt" + (string.IsNullOrWhiteSpace(actor) ? "" : " durch " + actor)
            + (decided is null ? "" : " am " + decided) + ".";
    }
    /// <summary>
    /// Rebuilds every readiness-related control from `readiness`; called after the initial load and
    /// after each successful save or decision, so it clears dynamic hosts before refilling them.
    /// </summary>
    private void PopulateReadiness()
    {
        if (readiness is null) return;
        // The header shows the overall status with the blocker count, green only when the server
        // marks the installation ready for a go-live decision.
        ReadinessOverallLabel.Text = $"{readiness.OverallStatus} · {readiness.BlockingCount} Blocker";
        ReadinessOverallLabel.TextColor = readiness.ReadyForGoLiveDecision ? Color.FromArgb("#166534") : Color.FromArgb("#B91C1C");
        ReadinessReleaseLabel.Text = readiness.ReleaseCandidate + " · " + readiness.Environment + " · Phase 7B: nicht begonnen";
        // Cleared first because this method runs again after each server update; without it gate
        // cards would accumulate.
        ReadinessGatesHost.Children.Clear();
        foreach (var gate in readiness.Gates)
        {
            // Approved, verified and ready gates get green, accepted deferrals amber, blocked or
            // review-pending gates red, and any other status neutral grey.
            var color = gate.Status switch
            {
                "OwnerApproved" => "#DCFCE7",
                "TechnicallyVerified" => "#DCFCE7",
                "TechnicallyReady" => "#DCFCE7",
                "AcceptedDeferred" => "#FEF3C7",
                "Blocked" => "#FEE2E2",
                "OwnerReviewPending" => "#FEE2E2",
                _ => "#F3F4F6"
            };
            // Each gate becomes a bordered card with a two-column grid: texts stretch in the star
            // column, the button takes its natural width in the auto column.
            var card = new Border { BackgroundColor = Color.FromArgb(color), Stroke = Color.FromArgb("#9CA3AF"), StrokeThickness = 1, Padding = 10 };
            var grid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                ColumnSpacing = 10
            };
            grid.Add(new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    new Label { Text = gate.Category + " · " + gate.Label, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#111827")},
                    new Label { Text = ReadinessStatus(gate.Status), FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#111827")},
                    new Label { Text = gate.Summary, TextColor = Color.FromArgb("#374151") }
                }
            });
            // The gate key travels as CommandParameter so the shared ReadinessGateClicked handler
            // can tell which gate was pressed.
            var check = new Button { Text = "Prüfen / Hilfe", CommandParameter = gate.Key, MinimumHeightRequest = 42 };
            check.Clicked += ReadinessGateClicked;
            grid.Add(check, 1, 0);
            card.Content = grid;
            ReadinessGatesHost.Children.Add(card);
        }
        MonitoringOwnerEntry.Text = ConfigText("monitoringOwnerRole");
        BackupOwnerEntry.Text = ConfigText("backupOwnerRole");
        // RPO and RTO default to 15 minutes and 4 hours when the server has no usable integer for
        // them.
        RpoEntry.Text = ConfigInt("rpoMinutes", 15).ToString();
        RtoEntry.Text = ConfigInt("rtoHours", 4).ToString();
        LocalBackupRestoreSwitch.IsToggled = ConfigBool("localBackupRestoreConfirmed");
        RpoRtoConfirmedSwitch.IsToggled = ConfigBool("rpoRtoOwnerConfirmed");
        RecoveryCustodySwitch.IsToggled = ConfigBool("recoveryCustodyConfirmed");
        RecoveryCustodyNoteEntry.Text = ConfigText("recoveryCustodyNote");
        AlertDeliverySwitch.IsToggled = ConfigBool("alertDeliveryConfirmed");
        RecoveryAlertSwitch.IsToggled = ConfigBool("recoveryAlertConfirmed");
        // The deferral keys "Monitoring" and "Backup" must match the names under
        // `operationalDeferrals`.
        MonitoringDeferralStatusLabel.Text = "Externe Überwachung: " + DeferralStatus("Monitoring");
        BackupDeferralStatusLabel.Text = "Externe Datensicherung: " + DeferralStatus("Backup");
        // DSFA switches are only set when `dsfaScreening` is an object; otherwise they keep
        // whatever state they already had.
        if (readiness.Configuration.TryGetValue("dsfaScreening", out var dsfa) && dsfa.ValueKind == JsonValueKind.Object)
        {
            // A flag is on only for a literal JSON true; false, missing, strings or numbers all
            // turn the switch off.
            bool DsfaFlag(string name) => dsfa.TryGetProperty(name, out var flag) && flag.ValueKind == JsonValueKind.True;
            DsfaSpecialCategoriesSwitch.IsToggled = DsfaFlag("specialCategories");
            DsfaMonitoringSwitch.IsToggled = DsfaFlag("systematicMonitoring");
            DsfaLargeDataSwitch.IsToggled = DsfaFlag("largeDataVolume");
            DsfaManyPeopleSwitch.IsToggled = DsfaFlag("highSubjectCount");
            DsfaAutomatedDecisionSwitch.IsToggled = DsfaFlag("automatedDecision");
            DsfaCombinedSourcesSwitch.IsToggled = DsfaFlag("combinedSources");
            DsfaVulnerableSwitch.IsToggled = DsfaFlag("vulnerableSubjects");
        }
        // The saved primary state comes from the Regulatory candidate's `primaryStateKey`, not
        // from the configuration dictionary.
        string? selected = readiness.Candidates.TryGetValue("Regulatory", out var candidate)
            && candidate.Content.TryGetProperty("primaryStateKey", out var value) ? value.GetString() : null;
        // Picker entries are matched by prefix, since saving keeps only the first space-separated
        // token of the entry; for an item "XY Name" a stored key "XY" finds it. No match gives -1,
        // which Math.Max turns into 0, the "nothing chosen" entry.
        PrimaryStatePicker.SelectedIndex = selected is null ? 0 : Math.Max(0, PrimaryStatePicker.Items.ToList().FindIndex(x => x.StartsWith(selected)));
        ReadinessConfigurationStateLabel.Text = selected is null ? "Noch kein primäres Bundesland gespeichert." : $"Gespeichert: {PrimaryStatePicker.SelectedItem}";
        PopulateApprovalCards();
    }
    /// <summary>
    /// Maps candidate and deferral keys to German display titles; unknown keys are shown as they
    /// are.
    /// </summary>
    private static string CandidateLabel(string key) => key switch
    {
        "Access" => "Berechtigungsprüfung",
        "Regulatory" => "Regelwerksprüfung",
        "Privacy" => "Datenschutz und Aufbewahrung",
        "DevDisposition" => "Entwicklungs- und Pilotbestand",
        "Monitoring" => "Externe Überwachung",
        "Backup" => "Externe Datensicherung",
        _ => key
    };
    /// <summary>
    /// Describes what each approvable candidate checks; keys without a description give an empty
    /// string, so the purpose label stays blank.
    /// </summary>
    private static string CandidatePurpose(string key) => key switch
    {
        "Access" => "Prüfen, welche Rollen welche Tätigkeiten in welchem Geltungsbereich ausführen dürfen.",
        "Regulatory" => "Bundesland, Regelwerkszusammensetzung, Quellen und fachliche Abdeckung prüfen.",
        "Privacy" => "Dateninventar, DSFA-Vorprüfung, Aufbewahrung, Löschsperren und ausgeschaltete automatische Löschung prüfen.",
        "DevDisposition" => "Konten und Testdaten objektbezogen prüfen; der Probelauf führt keine Aktion aus.",
        _ => string.Empty
    };
    /// <summary>
    /// Sends all configuration inputs in one update together with the revision currently held, then
    /// shows the refreshed state returned by the server.
    /// </summary>
    private async void SaveReadinessClicked(object sender, EventArgs e)
    {
        if (readiness is null) return;
        // Input is validated before any busy state is set; a non-numeric RPO or RTO stops the save
        // with a message and sends nothing.
        if (!int.TryParse(RpoEntry.Text, out var rpo) || !int.TryParse(RtoEntry.Text, out var rto))
        {
            SetBusy(false, "RPO und RTO müssen gültige Zahlen sein."); return;
        }
        // Index 0 and an empty selection both mean no primary state, sent as null; otherwise only
        // the text before the first space is sent as the key.
        var selectedState = PrimaryStatePicker.SelectedIndex <= 0 ? null
            : PrimaryStatePicker.SelectedItem?.ToString()?.Split(' ', 2)[0];
        try
        {
            SetBusy(true, "Installationsvorgaben werden gespeichert …");
            // The returned object replaces `readiness` before repopulating; on failure the old
            // object stays and only the error message is shown.
            readiness = await apiClient.SaveProductionReadinessAsync(new ProductionReadinessConfigurationUpdateDto(
                readiness.Revision, selectedState,
                MonitoringOwnerEntry.Text, BackupOwnerEntry.Text, rpo, rto,
                RpoRtoConfirmedSwitch.IsToggled, RecoveryCustodySwitch.IsToggled, RecoveryCustodyNoteEntry.Text,
                AlertDeliverySwitch.IsToggled, RecoveryAlertSwitch.IsToggled, LocalBackupRestoreSwitch.IsToggled,
                new Dictionary<string, object?>
                {
                    ["state"] = "Candidate", ["execution"] = false,
                    ["accountActions"] = new[] { "NeedsDecision" }, ["dataActions"] = new[] { "NeedsDecision" }, ["historyPreserved"] = true
                },
                new Dictionary<string, object?>
                {
                    ["specialCategories"] = DsfaSpecialCategoriesSwitch.IsToggled,
                    ["systematicMonitoring"] = DsfaMonitoringSwitch.IsToggled,
                    ["largeDataVolume"] = DsfaLargeDataSwitch.IsToggled,
                    ["highSubjectCount"] = DsfaManyPeopleSwitch.IsToggled,
                    ["automatedDecision"] = DsfaAutomatedDecisionSwitch.IsToggled,
                    ["combinedSources"] = DsfaCombinedSourcesSwitch.IsToggled,
                    ["vulnerableSubjects"] = DsfaVulnerableSwitch.IsToggled,
                    ["reviewState"] = "Fachliche Bestätigung erforderlich"
                },
                new Dictionary<string, object?>
                {
                    ["valuesIncluded"] = false,
                    ["rotationExecuted"] = false,
                    ["types"] = new[] { "DB Credential", "FireDB Auth/JWT/HMAC", "Platform Encryption Key", "SMTP Credential", "Remote Ops Bootstrap", "Backup Recovery Key", "Remote Runtime SSH Key" }
                }));
            // Repopulation re-reads the saved values, so inputs now show what the server stored
            // rather than what was typed.
            PopulateReadiness();
            SetBusy(false, "Installationsvorgaben wurden gespeichert und erneut geprüft. Production bleibt unverändert.");
        }
        catch (Exception exc) { SetBusy(false, "Speichern fehlgeschlagen: " + exc.Message); }
    }
    /// <summary>
    /// Shows one approval card per candidate key in a fixed order; keys the server did not deliver
    /// are skipped, so there may be fewer than four cards.
    /// </summary>
    private void PopulateApprovalCards()
    {
        if (readiness is null) return;
        ApprovalCardsHost.Children.Clear();
        string[] keys = ["Access", "Regulatory", "Privacy", "DevDisposition"];
        foreach (var key in keys)
        {
            if (!readiness.Candidates.TryGetValue(key, out var candidate)) continue;
            // A decision counts only if it matches the candidate's current revision and SHA-256,
            // so any change to the candidate content makes an earlier approval show as pending
            // again.
            var decision = readiness.OwnerDecisions.FirstOrDefault(x => x.DecisionKey == key
                && x.CandidateRevision == candidate.Revision && x.CandidateSha256 == candidate.Sha256);
            bool approved = decision?.Status == "OwnerApproved";
            var card = new Border { BackgroundColor = Color.FromArgb(approved ? "#DCFCE7" : "#FEE2E2"), Stroke = Color.FromArgb("#9CA3AF"), StrokeThickness = 1, Padding = 10 };
            var stack = new VerticalStackLayout { Spacing = 5 };
            stack.Children.Add(new Label { Text = CandidateLabel(key), FontSize = 17, FontAttributes = FontAttributes.Bold });
            stack.Children.Add(new Label { Text = CandidatePurpose(key) });
            // When approved, the approver is taken from DecidedBy or else Owner, and the decision
            // time is shown in local time with the short "g" format.
            stack.Children.Add(new Label { Text = approved ? $"Fachlich freigegeben durch {decision?.DecidedBy ?? decision?.Owner} am {decision?.DecidedAt?.LocalDateTime:g}." : "Fachliche Freigabe ausstehend.", FontAttributes = FontAttributes.Bold });

            // Three equal columns hold the details, approve and return buttons; each carries the
            // candidate key as CommandParameter for its handler.
            var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 6 };
            var details = new Button { Text = "Prüfinhalt anzeigen", CommandParameter = key };
            var approve = new Button { Text = "Für Produktivsetzung freigeben", CommandParameter = key };
            var ret = new Button { Text = "Zur Überarbeitung", CommandParameter = key };
            details.Clicked += ShowCandidateClicked;
            approve.Clicked += ApproveCandidateClicked;
            ret.Clicked += ReturnCandidateClicked;
            row.Add(details); row.Add(approve, 1); row.Add(ret, 2);
            stack.Children.Add(row);
            card.Content = stack;
            ApprovalCardsHost.Children.Add(card);
        }
    }

    /// <summary>
    /// Any error while opening the details, including a failed scroll, is reported in the status
    /// line.
    /// </summary>
    private async void ShowCandidateClicked(object sender, EventArgs e)
    {
        try { await ShowCandidateDetailsAsync((string)((Button)sender).CommandParameter!); }
        catch (Exception exc) { SetBusy(false, "Prüfinhalt konnte nicht angezeigt werden: " + exc.Message); }
    }

    /// <summary>
    /// Renders the candidate as readable text in the shared details panel: title, purpose, revision
    /// and checksum, then the formatted content tree.
    /// </summary>
    private async Task ShowCandidateDetailsAsync(string key)
    {
        if (readiness is null || key is null || !readiness.Candidates.TryGetValue(key, out var candidate))
        { SetBusy(false, "Der Prüfinhalt ist im aktuellen Serverstand nicht verfügbar."); return; }
        var text = new System.Text.StringBuilder();
        text.AppendLine(CandidateLabel(key)).AppendLine(CandidatePurpose(key)).AppendLine()
            .AppendLine($"Technische Revision: {candidate.Revision}")
            .AppendLine($"Prüfsumme: {candidate.Sha256}").AppendLine();
        FormatCandidate(candidate.Content, text, 0);
        TechnicalDetailsTitleLabel.Text = CandidateLabel(key) + " – Prüfinhalt";
        ReadinessCandidateEditor.Text = text.ToString();
        TechnicalDetailsBorder.IsVisible = true;
        SetBusy(false, "Prüfinhalt geöffnet.");
        await ScrollToReadinessHelpAsync();
    }

    /// <summary>
    /// Reuses the same panel as the candidate view for plain help text, so opening one replaces the
    /// other.
    /// </summary>
    private async Task ShowReadinessHelpAsync(string title, string text)
    {
        TechnicalDetailsTitleLabel.Text = title;
        ReadinessCandidateEditor.Text = text;
        TechnicalDetailsBorder.IsVisible = true;
        SetBusy(false, "Prüfhilfe geöffnet.");
        await ScrollToReadinessHelpAsync();
    }

    private async Task ScrollToReadinessHelpAsync()
    {
        // Yields once so the panel that was just made visible is processed before the scroll
        // targets it.
        await Task.Yield();
        await ContentScrollView.ScrollToAsync(TechnicalDetailsBorder, ScrollToPosition.Start, true);
    }

    private void CloseTechnicalDetailsClicked(object sender, EventArgs e) => TechnicalDetailsBorder.IsVisible = false;

    /// <summary>
    /// Writes a JSON element as an indented outline, two spaces per nesting level, with friendly
    /// German keys and values.
    /// </summary>
    private static void FormatCandidate(JsonElement value, System.Text.StringBuilder b, int level)
    {
        string indent = new string(' ', level * 2);
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in value.EnumerateObject())
                {
                    // Internal identifiers are left out of the outline entirely, including their
                    // nested content.
                    if (property.Name is "roleKey" or "key" or "candidateId") continue;
                    b.Append(indent).Append(FriendlyCandidateKey(property.Name)).Append(": ");
                    // Objects and arrays start on the next line one level deeper; scalars stay on
                    // the key's line.
                    if (property.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array) { b.AppendLine(); FormatCandidate(property.Value, b, level + 1); }
                    else b.AppendLine(FriendlyCandidateValue(property.Value));
                }
                break;
            case JsonValueKind.Array:
                // The counter serves both the cap and the empty check: after 150 items the rest is
                // summarized in one line, and zero items prints an explicit "no entries" line.
                int i = 0;
                foreach (var item in value.EnumerateArray())
                {
                    b.Append(indent).Append("• ");
                    // Only object items are expanded; an array nested directly in an array is
                    // printed through FriendlyCandidateValue, which gives its raw JSON text.
                    if (item.ValueKind == JsonValueKind.Object) { b.AppendLine(); FormatCandidate(item, b, level + 1); }
                    else b.AppendLine(FriendlyCandidateValue(item));
                    if (++i >= 150) { b.AppendLine(indent + "Weitere Einträge sind aus Gründen der Übersichtlichkeit ausgeblendet."); break; }
                }
                if (i == 0) b.AppendLine(indent + "Keine Einträge vorhanden.");
                break;
            default:
                b.AppendLine(indent + FriendlyCandidateValue(value));
                break;
        }
    }

    /// <summary>
    /// Booleans become Ja/Nein and null becomes a dash; numbers and any other kind use the
    /// element's raw JSON text.
    /// </summary>
    private static string FriendlyCandidateValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => "Ja",
        JsonValueKind.False => "Nein",
        JsonValueKind.Null => "–",
        JsonValueKind.String => value.GetString() ?? "–",
        _ => value.ToString()
    };

    /// <summary>
    /// Unlisted keys are split at lower-to-upper case boundaries, for example "lastRunAt" becomes
    /// "last Run At".
    /// </summary>
    private static string FriendlyCandidateKey(string key) => key switch
    {
        "roles" => "Rollen", "role" => "Rolle", "type" => "Typ", "purpose" => "Fachlicher Zweck",
        "active" => "Aktiv", "assignmentCount" => "Zuweisungen",
        "currentDevelopment" => "Aktueller Entwicklungsstand", "productionDraft" => "Produktiver Entwurf",
        "difference" => "Unterschiede", "added" => "Hinzugefügt", "removed" => "Entfernt",
        "scopeChanged" => "Geltungsbereich geändert", "broadRightsWarning" => "Warnung vor breiten Rechten",
        "responsibilities" => "Erforderliche Zuständigkeiten",
        "orphanResponsibilityCount" => "Nicht vollständig besetzte Zuständigkeiten",
        "developmentRightsUnchanged" => "Entwicklungsrechte unverändert",
        "name" => "Bezeichnung", "activity" => "Tätigkeit", "sensitivity" => "Schutzbedarf",
        "scope" => "Geltungsbereich", "primaryStateName" => "Primäres Bundesland",
        "composition" => "Zusammensetzung", "sourceCount" => "Quellen", "profiles" => "Profile",
        "coverage" => "Abdeckung", "simulationAvailable" => "Regelwerkstest verfügbar",
        "productionPublishedByThisCandidate" => "Produktiv veröffentlicht", "disclaimer" => "Hinweis",
        "dataInventory" => "Dateninventar", "policies" => "Aufbewahrungsregeln",
        "dsfaScreening" => "Datenschutz-Vorprüfung", "dsfaResult" => "Ergebnis der Vorprüfung",
        "automaticPurge" => "Automatisches Löschen", "destructiveActionExecuted" => "Löschaktion ausgeführt",
        "accounts" => "Konten", "objects" => "Entwicklungsobjekte", "dryRun" => "Probelauf",
        "recommendedAction" => "Empfohlene Aktion", "dependencies" => "Abhängigkeiten",
        "reason" => "Begründung", "execution" => "Ausgeführt",
        _ => System.Text.RegularExpressions.Regex.Replace(key, "([a-z])([A-Z])", "$1 $2")
    };
    /// <summary>
    /// Records an owner approval for the candidate's current revision and checksum after a
    /// confirmation dialog; cancelling sends nothing.
    /// </summary>
    private async void ApproveCandidateClicked(object sender, EventArgs e)
    {
        if (readiness is null) return;
        string key = (string)((Button)sender).CommandParameter!;
        if (!readiness.Candidates.TryGetValue(key, out var candidate)) return;
        var answer = await UiHost.DisplayAlertAsync("Fachliche Freigabe", "Darf der aktuell von der DEV-Maschine geprüfte Stand für die Produktivsetzung freigegeben werden?", "Ja, Prüfstand freigeben", "Abbrechen");
        if (!answer) return;
        // Revision and SHA-256 are taken from the candidate shown now, which is what
        // PopulateApprovalCards later compares against to show the card as approved.
        try { readiness = await apiClient.RecordProductionReadinessDecisionAsync(new ProductionReadinessDecisionInputDto(key, candidate.Revision, candidate.Sha256, "OwnerApproved", "Fachliche Prüfung abgeschlossen und für die Produktivsetzung freigegeben.")); PopulateReadiness(); SetBusy(false, "Die fachliche Freigabe wurde gespeichert. Production bleibt unverändert."); }
        catch (Exception exc) { SetBusy(false, "Freigabe fehlgeschlagen: " + exc.Message); }
    }
    /// <summary>
    /// Records a return for rework with a reason typed by the user; the prompt starts with a
    /// suggested reason text.
    /// </summary>
    private async void ReturnCandidateClicked(object sender, EventArgs e)
    {
        if (readiness is null) return;
        string key = (string)((Button)sender).CommandParameter!;
        if (!readiness.Candidates.TryGetValue(key, out var candidate)) return;
        // A null prompt result is turned into an empty reason string.
        var reason = await UiHost.GetHostPage(this)!.DisplayPromptAsync("Zur Überarbeitung", "Bitte kurz angeben, was nachgebessert werden muss.", initialValue: "Prüfung wird nachgebessert und danach erneut bewertet.") ?? string.Empty;
        try { readiness = await apiClient.RecordProductionReadinessDecisionAsync(new ProductionReadinessDecisionInputDto(key, candidate.Revision, candidate.Sha256, "ReturnedForRework", reason)); PopulateReadiness(); SetBusy(false, "Die Prüfung ist einschließlich der Begründung zur Überarbeitung markiert worden."); }
        catch (Exception exc) { SetBusy(false, "Rückmeldung konnte nicht gespeichert werden: " + exc.Message); }
    }
}
