/*
 * Runs several dialog workflows of the AAO view. Each is a chain of action sheets, prompts and
 * alerts on AaoDialogHost.Current, and the answers feed calls on the shared viewModel. Outage
 * planning gathers a vehicle or an organization, a time range, a state and a reason. It previews
 * the plan, asks per affected vehicle for a substitute, no substitute or suppression, previews
 * again and commits only after confirmation. Version and override handling offer open, clone,
 * validate, publish, diff, impact, revision and cancel actions, and a matrix selection shows one
 * vehicle's availability facts.
 */
using CommunityToolkit.Maui.Storage;
using FireDB.Helpers;
using FireDB.ViewModels.Aao;
using FireDB.Shared.DTOs.Aao;
using FireDB.Shared.DTOs.Vehicle;
using FireDB.Models;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public partial class View_AAO : ContentView
{
    private async void Outage_Clicked(object sender, EventArgs e)
    {
        // Both ids go into the plan, so the flow needs a selected AAO and a selected damage type
        // before any dialog opens.
        if (viewModel.SelectedAao is null || viewModel.SelectedDamageType is null) return;

        var outageKind = await AaoDialogHost.Current.DisplayActionSheet("Ausfälle & Ersatz", "Abbrechen", null, ["Fahrzeugausfall", "Wachen-/Ortswehrausfall", "Override-Verwaltung"]);
        if (outageKind == "Override-Verwaltung")
        {
            // The override branch leaves here, before any outage data is collected.
            await ShowOverridesAsync();
            return;
        }
        if (outageKind == "Abbrechen") return;
        Guid? vehicle = null;
        int? organization = null;

        // Only one of the two ids gets filled: this branch sets just vehicle, and the else branch
        // sets just organization.
        if (outageKind == "Fahrzeugausfall")
            vehicle = await PickVehicleAsync("Betroffenes Fahrzeug");
        else
        {
            var organizations = await viewModel.GetOrganizationsAsync();
            var selected = await AaoDialogHost.Current.DisplayActionSheet("Ortswehr/Wache", "Abbrechen", null, organizations.Select(x => x.Name).ToArray());
            // Organization ids are strings that must parse as int, so "12" becomes 12. A cancelled
            // pick finds no match, FirstOrDefault gives null, TryParse fails and the flow ends.
            if (!int.TryParse(organizations.FirstOrDefault(x => x.Name == selected)?.Id, out var orgId)) return;
            organization = orgId;
        }
        // Ends the flow when the vehicle picker returned null.
        if (vehicle is null && organization is null) return;

        // Both prompts are prefilled with round-trip ISO strings for now and for now plus four
        // hours, so accepting the defaults gives a four-hour outage.
        var fromText = await AaoDialogHost.Current.DisplayPromptAsync("Ausfallzeitraum", "Von (ISO mit Zeitzone)", "OK", "Cancel", initialValue: DateTimeOffset.Now.ToString("O"));
        var toText = await AaoDialogHost.Current.DisplayPromptAsync("Ausfallzeitraum", "Bis (ISO mit Zeitzone)", "OK", "Cancel", initialValue: DateTimeOffset.Now.AddHours(4).ToString("O"));
        // A cancelled prompt ends the flow like the other cancels. Bad dates or an empty or
        // reversed range are reported and end it too; "until" must be strictly after "from", so
        // a zero-length outage is rejected.
        if (fromText is null || toText is null) return;
        if (!DateTimeOffset.TryParse(fromText, out var from) || !DateTimeOffset.TryParse(toText, out var until) || until <= from)
        {
            await AaoDialogHost.Current.DisplayAlert("Ausfallzeitraum", "Ungültiger Ausfallzeitraum.", "OK");
            return;
        }

        var state = await AaoDialogHost.Current.DisplayActionSheet("Availability State", "Abbrechen", null, ["Unavailable", "Limited", "Available"]);
        if (state is null || state == "Abbrechen") return;
        var reason = await AaoDialogHost.Current.DisplayPromptAsync("Ausfallgrund", "Freitextgrund (generischer Vehicle-Vertrag)", "OK", "Cancel");
        // A reason is required; empty, whitespace-only or cancelled input ends the flow.
        if (string.IsNullOrWhiteSpace(reason)) return;

        // replacements maps an affected vehicle to a substitute, or to null for no substitute, and
        // suppressed holds vehicles to drop. Both start empty for the first preview and are filled
        // by the loop below.
        var replacements = new Dictionary<Guid, Guid?>();
        var suppressed = new HashSet<Guid>();
        // A null pick leaves ZeitraumId or ScopeId null through the ?. access.
        var timeQualifier = await PickCatalogAsync(viewModel.TimeProfiles, "Qualifier Zeitraum", true);
        var scope = await PickCatalogAsync(viewModel.Scopes, "Qualifier Geltungsbereich", true);
        var plan = new AaoOperationalPlanDto(
            viewModel.SelectedAao.AaoId, from, viewModel.SelectedDamageType.Id, vehicle, organization,
            from, until, state, reason, replacements, suppressed, false,
            ZeitraumId: timeQualifier?.Id, ScopeId: scope?.Id);
        await RunAsync(async () =>
        {
            // The first preview runs with empty choices and serves to list the vehicles the outage
            // touches.
            var preview = await viewModel.PreviewOperationalPlanAsync(plan);
            // For a vehicle outage only that vehicle is asked about. For an organization outage,
            // each vehicle in the preview is asked about.
            foreach (var target in vehicle is null ? preview.AffectedVehicles : [vehicle.Value])
            {
                // The title shows the first eight hex digits of the Guid in "N" format, which has
                // no hyphens.
                var action = await AaoDialogHost.Current.DisplayActionSheet($"Fahrzeug {target.ToString("N")[..8]}", "Abbrechen", null,
                    ["Ersatz wählen", "Kein Ersatz", "Unterdrücken"]);
                // Cancelling at any vehicle, or in the substitute picker, abandons the whole plan,
                // and earlier choices are discarded uncommitted.
                if (action == "Abbrechen") return;
                if (action == "Ersatz wählen")
                {
                    var substitute = await PickVehicleAsync("Ersatzfahrzeug");
                    if (substitute is null) return;
                    // Indexer assignment means a repeated target overwrites its earlier choice
                    // instead of throwing.
                    replacements[target] = substitute;
                }
                else if (action == "Kein Ersatz")
                    replacements[target] = null;
                else suppressed.Add(target);
            }
            // The with-expression copies the record with the gathered choices, so the second
            // preview and its counts reflect substitutions and suppressions.
            plan = plan with { Replacements = replacements, SuppressedVehicleIds = suppressed };
            var finalPreview = await viewModel.PreviewOperationalPlanAsync(plan);
            var confirmed = await AaoDialogHost.Current.DisplayAlert(
                "Ausfall-Vorschau",
                $"Fahrzeuge: {finalPreview.AffectedVehicles.Count}\nRegeln: {finalPreview.AffectedRules.Count}\n" +
                $"Positionen: {finalPreview.AffectedPositions.Count}\nErsatz: {finalPreview.Substitutions.Count}\n" +
                $"Unterdrückt: {finalPreview.Suppressions.Count}\nUnaufgelöst: {finalPreview.Unresolved.Count}\n" +
                $"Warnungen: {finalPreview.Warnings.Count}\nKonflikte: {finalPreview.Conflicts.Count}",
                "Verbindlich übernehmen", "Abbrechen");
            if (!confirmed) return;
            await viewModel.CommitOperationalPlanAsync(plan);
            // After the commit the view switches to the current-effective mode and resolves again,
            // so the committed outage is shown.
            viewModel.Mode = AaoViewMode.CurrentEffective;
            await viewModel.ResolveAsync();
        });
    }

    private async void Versions_Clicked(object sender, EventArgs e)
    {
        await RunAsync(async () =>
        {
            await viewModel.LoadVersionsAsync();
            var labels = viewModel.Versions.Select(x => $"V{x.VersionNumber} · {x.Status}").ToArray();
            var selected = await AaoDialogHost.Current.DisplayActionSheet("Versionen", "Schließen", null, labels);
            // The chosen label is matched back by rebuilding the same text. Two versions with
            // equal number and status resolve to the first, and closing the sheet matches nothing.
            var version = viewModel.Versions.FirstOrDefault(x => $"V{x.VersionNumber} · {x.Status}" == selected);
            if (version is null) return;
            var action = await AaoDialogHost.Current.DisplayActionSheet($"Version {version.VersionNumber}", "Abbrechen", null,
                ["Öffnen", "Neue Version aus dieser Version", "AAO prüfen", "Veröffentlichen", "Mit vorheriger vergleichen"]);
            // The selected version is set before the matrix is reloaded.
            if (action == "Öffnen") { viewModel.SelectedVersion = version; await viewModel.LoadPlanMatrixAsync(); }
            else if (action == "Neue Version aus dieser Version")
            {
                var changeReason = await AaoDialogHost.Current.DisplayPromptAsync("Neue Draft-Version", "Änderungsgrund", "OK", "Cancel", initialValue: string.Empty);
                if (string.IsNullOrWhiteSpace(changeReason)) return;
                await viewModel.CloneVersionAsync(new AaoDraftVersionCreateDto(
                    version.AaoId, version.AaoVersionId, DateTimeOffset.Now, null, changeReason, null, "View_AAO"));
                // Reloads the list so the new draft appears.
                await viewModel.LoadVersionsAsync();
            }
            else if (action == "AAO prüfen")
            {
                var result = await viewModel.ValidateVersionAsync(version.AaoVersionId);
                await AaoDialogHost.Current.DisplayAlert("Validierung",
                    $"Fehler: {result.Errors.Count}\nWarnungen: {result.Warnings.Count}\n" +
                    string.Join("\n", result.Errors.Concat(result.Warnings).Select(x => x.Code + ": " + x.Message)), "OK");
            }
            else if (action == "Veröffentlichen")
            {
                // The permission check comes before the status check; either one ends publishing
                // with an alert.
                if (!viewModel.CanPublish)
                {
                    await AaoDialogHost.Current.DisplayAlert("Zugriff verweigert", "Für Publish fehlt firedb.aao.publish.", "OK");
                    return;
                }
                if (version.Status != "Draft")
                {
                    await AaoDialogHost.Current.DisplayAlert("Readonly", "Nur Entwürfe können veröffentlicht werden.", "OK");
                    return;
                }
                var validFrom = await AaoDialogHost.Current.DisplayPromptAsync("Veröffentlichen", "Gültig ab", "OK", "Cancel", initialValue: version.ValidFrom.ToString("O"));
                var changeReason = await AaoDialogHost.Current.DisplayPromptAsync("Veröffentlichen", "Änderungsgrund", "OK", "Cancel", initialValue: version.ChangeReason);
                var changeSummary = await AaoDialogHost.Current.DisplayPromptAsync("Veröffentlichen", "Änderungszusammenfassung", "OK", "Cancel", initialValue: version.ChangeSummary);
                // An unparsable date or an empty reason ends publishing silently with nothing
                // saved, while the summary may be empty.
                if (!DateTimeOffset.TryParse(validFrom, out var parsedValidFrom) || string.IsNullOrWhiteSpace(changeReason)) return;
                // Metadata is saved before validating, so validation sees the new date and reason;
                // ValidUntil keeps the version's current value. If validation then blocks
                // publishing, the saved metadata stays in place.
                await viewModel.UpdateDraftMetadataAsync(version.AaoVersionId, new { ValidFrom = parsedValidFrom, version.ValidUntil, ChangeReason = changeReason, ChangeSummary = changeSummary });
                var validation = await viewModel.ValidateVersionAsync(version.AaoVersionId);
                // Errors block publishing, while warnings are only listed in the confirmation.
                if (validation.Errors.Count > 0)
                {
                    await AaoDialogHost.Current.DisplayAlert("Publish blockiert", string.Join("\n", validation.Errors.Select(x => x.Code + ": " + x.Message)), "OK");
                    return;
                }
                var confirmed = await AaoDialogHost.Current.DisplayAlert("AAO veröffentlichen",
                    $"Gültig ab: {parsedValidFrom:g}\nGrund: {changeReason}\nZusammenfassung: {changeSummary}\nWarnungen: {validation.Warnings.Count}\n{string.Join("\n", validation.Warnings.Select(x => x.Message))}",
                    "Veröffentlichen", "Abbrechen");
                if (!confirmed) return;
                await viewModel.PublishVersionAsync(version.AaoVersionId);
                // After publishing, both the version list and the plan matrix are reloaded.
                await viewModel.LoadVersionsAsync();
                await viewModel.LoadPlanMatrixAsync();
            }
            else if (action == "Mit vorheriger vergleichen")
            {
                // Previous means the highest lower version number, so with versions 1, 2 and 5,
                // comparing 5 picks 2. The lowest version has no predecessor and ends here.
                var previous = viewModel.Versions.Where(x => x.VersionNumber < version.VersionNumber).OrderByDescending(x => x.VersionNumber).FirstOrDefault();
                if (previous is null) return;
                var diff = await viewModel.GetDiffAsync(previous.AaoVersionId, version.AaoVersionId);
                // Groups changes by entity type and then by change type, giving one line per
                // entity type such as "X: 3 (A 2, B 1)".
                var summary = diff.Changes.GroupBy(x => x.EntityType).Select(x => $"{x.Key}: {x.Count()} ({string.Join(", ", x.GroupBy(c => c.ChangeType).Select(g => $"{g.Key} {g.Count()}"))})");
                await AaoDialogHost.Current.DisplayAlert("Semantischer Diff · lineage-basiert", string.Join("\n", summary), "OK");
            }
        });
    }
    private async Task ShowOverridesAsync()
    {
        var rows = await viewModel.GetOverridesAsync();
        var group = await AaoDialogHost.Current.DisplayActionSheet("Override-Verwaltung", "Schließen", null, ["Aktiv", "Geplant", "Historie"]);
        var filtered = rows.Where(x =>
        {
            var status = x.Value("status");
            // Maps the chosen group to status values. A closed sheet falls to the default arm,
            // which matches nothing, so the list is empty.
            return group switch { "Aktiv" => status == "Active", "Geplant" => status is "Scheduled" or "Draft", "Historie" => status is "Expired" or "Cancelled", _ => false };
        }).ToArray();
        var selected = await AaoDialogHost.Current.DisplayActionSheet(group!, "Zurück", null, filtered.Select(x => x.DisplayName + " · " + x.Value("status")).ToArray());
        var row = filtered.FirstOrDefault(x => x.DisplayName + " · " + x.Value("status") == selected);
        // Ends when nothing was selected or the matched row has a null Id.
        if (row?.Id is not { } id) return;
        var detail = await viewModel.GetOverrideAsync(id);
        var actions = new List<string>();
        // The actions value is enumerated as a JSON array. Each item needs action_type or
        // GetProperty throws, while a missing target_vehicle_id is shown as "Scope".
        if (detail.Values.TryGetValue("actions", out var value))
            foreach (var item in value.EnumerateArray())
            {
                var target = item.TryGetProperty("target_vehicle_id", out var targetValue) ? targetValue.ToString() : "Scope";
                actions.Add(item.GetProperty("action_type").GetString() + " · " + target);
            }
        var actionSummary = actions.Count == 0 ? "Keine Aktionen" : string.Join("\n", actions);
        var action = await AaoDialogHost.Current.DisplayActionSheet($"{row.DisplayName}\nStatus {row.Value("status")} · Revision {row.Value("revision_number")}\n{row.Value("valid_from")} – {row.Value("valid_until")}\nGrund: {row.Value("reason")}\n{actionSummary}", "Schließen", null, ["Auswirkung prüfen", "Neue Revision", "Stornieren"]);
        if (action == "Auswirkung prüfen")
        {
            var preview = await viewModel.PreviewOverrideAsync(id);
            await AaoDialogHost.Current.DisplayAlert("Was würde sich ändern?", $"Regeln: {preview.AffectedRules.Count}\nPositionen: {preview.AffectedPositions.Count}\nErsatz: {preview.Substitutions.Count}\nUnterdrückt: {preview.Suppressions.Count}\nUnaufgelöst: {preview.Unresolved.Count}\nKonflikte: {preview.Conflicts.Count}", "OK");
        }
        else if (action == "Neue Revision" && DateTimeOffset.TryParse(await AaoDialogHost.Current.DisplayPromptAsync("Neue Revision", "Gültig ab", "OK", "Cancel", initialValue: DateTimeOffset.Now.ToString("O")), out var validFrom))
        {
            // Reached only when "Neue Revision" was chosen and the prompted date parsed; &&
            // short-circuits, so the prompt appears only for that action.
            await viewModel.CloneOverrideAsync(id, validFrom);
        }
        else if (action == "Stornieren")
        {
            var reason = await AaoDialogHost.Current.DisplayPromptAsync("Override stornieren", "Stornierungsgrund", "OK", "Cancel");
            // Cancelling an override needs a non-empty reason and a confirmation that shows the
            // reason as its body.
            if (!string.IsNullOrWhiteSpace(reason) && await AaoDialogHost.Current.DisplayAlert("Stornieren", reason, "Bestätigen", "Abbrechen"))
                await viewModel.CancelOverrideAsync(id, reason);
        }
    }

    private async void Matrix_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores deselection, other item types and rows without cells.
        if (e.CurrentSelection.FirstOrDefault() is not AaoMatrixRowPresentation row || row.Cells.Count == 0) return;
        var selected = await AaoDialogHost.Current.DisplayActionSheet($"{row.DamageText} · {row.TimeText} · {row.ScopeText}",
            "Schließen", null, row.Cells.Select(x => x.VehicleText).ToArray());
        // Cells are matched by vehicle text, so equal texts resolve to the first cell.
        var cell = row.Cells.FirstOrDefault(x => x.VehicleText == selected);
        // Cells without availability data show nothing.
        if (cell?.Availability is not { } availability) return;
        // Facts appear in order: hard blockers, soft blockers, warnings, then capability issues.
        // Message falls back to Code when it is null.
        var factLabels = availability.HardBlockers
            .Concat(availability.SoftBlockers)
            .Concat(availability.Warnings)
            .Concat(availability.CapabilityIssues)
            .Select(x => $"{x.Severity}: {x.Message ?? x.Code}");
        var sourceLabels = availability.SourceEvidence
            .Select(x => $"Quelle {x.Source}: {x.Summary ?? "ohne Zusatzangabe"}");
        // Source lines follow the facts, then the validity range and the resolve time in general
        // short format.
        await AaoDialogHost.Current.DisplayAlert(
            "Zentrale Fahrzeugverfügbarkeit",
            string.Join("\n", factLabels.Concat(sourceLabels).Append($"Gültig {availability.ValidFrom:g} – {availability.ValidUntil:g}").Append($"Aufgelöst {availability.ResolvedAt:g}")),
            "OK");
    }
}
