/*
 * Drives the permission, diagnostic, target-policy and audit panels of the access-rights page. It
 * filters the loaded targets, roles, grants and audit events into list views, asks for
 * confirmation and a scope through alert dialogs, and sends changes through _service. Each
 * successful grant, revoke, scope-mode change or policy save calls LoadAsync to reload the shared
 * state. Grant and revoke then reselect the role and reopen RolePermissionsPanel. Every write
 * passes _revision, and SavePolicy_Clicked stores the revision the service returns. The policy
 * editor keeps an _originalRoles/_draftRoles pair, so the diff label shows pending additions and
 * removals until the user saves or cancels.
 */
using Microsoft.Maui.Controls;
using dto = FireDB.Shared.DTOs;

namespace FireDB.Views;

public partial class View_Zugriffsberechtigungen
{
    /// <summary>
    /// Lists the targets the selected role can be granted. With no role selected the list is
    /// cleared. Targets that are not configurable or are system-critical never appear. The search
    /// text matches display name or target id, case-insensitively, and results are sorted by
    /// domain, then name.
    /// </summary>
    private void RefreshPermissionTargets()
    {
        if (_permissionRole is null)
        {
            PermissionTargetsList.ItemsSource = null;
            return;
        }
        var filter = PermissionSearch.Text?.Trim();
        // ToDictionary throws on a repeated TargetId, so this expects at most one grant per target
        // for the role.
        var grants = _roleGrants.ToDictionary(x => x.TargetId);
        // GetValueOrDefault yields null for targets the role has no grant for, which is how
        // PermissionOption receives a null Grant.
        PermissionTargetsList.ItemsSource = _targets
            .Where(x => x.Configurable
                && !x.SystemCritical
                && (string.IsNullOrWhiteSpace(filter)
                    || x.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || x.TargetId.Contains(filter, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(x => x.Domain)
            .ThenBy(x => x.DisplayName)
            .Select(x => new PermissionOption(x, grants.GetValueOrDefault(x.TargetId), _scopeDisplayNames))
            .ToList();
    }

    /// <summary>
    /// Asks for a scope in one or two action sheets and returns (type, reference), or null if the
    /// user cancels or no scope fits. Each chosen scope's display name is cached in
    /// _scopeDisplayNames under the key "Type:Reference" for later dialogs and list rows.
    /// </summary>
    private async Task<(string Type, string Reference)?> ChoosePermissionScopeAsync(dto.Platform.AccessTargetDto target)
    {
        var roleScopes = _permissionRole?.AllowedScopeTypes ?? [];
        // The fallback applies only when system.admin has no configured scope types; a configured
        // list is used as is.
        if (_permissionRole?.RoleId == "system.admin" && roleScopes.Count == 0)
            roleScopes = ["Global", "LegalEntity", "City", "Station", "Organization"];
        // Only Global, Station and LegalEntity pass, even when both role and target allow City or
        // Organization. Example: role [City, Station] and target [Station, City] give [Station].
        var supported = target.AllowedScopes
            .Where(x => roleScopes.Contains(x)
                && (x is "Global" or "Station" or "LegalEntity"))
            .ToArray();
        if (supported.Length == 0)
        {
            await _mainPage.DisplayAlert("Geltungsbereich nicht unterstützt", "Für diese Kombination aus Rolle und Berechtigung existiert kein zulässiger Geltungsbereich.", "OK");
            return null;
        }
        var labels = supported.Select(ScopeLabel).ToArray();
        var selected = await _mainPage.DisplayActionSheet("Geltungsbereich der Berechtigung", "Abbrechen", null, labels);
        // A cancelled or dismissed sheet returns a value that is not among the labels, so IndexOf
        // yields -1 and the method returns null.
        var index = Array.IndexOf(labels, selected);
        if (index < 0) return null;
        var type = supported[index];
        if (type == "Global")
        {
            // Global has no per-item choice and always uses the reference "*".
            _scopeDisplayNames["Global:*"] = "Gesamte FireDB-Installation";
            return ("Global", "*");
        }
        var scopes = await _service.GetRoleAssignmentScopesAsync(type);
        labels = scopes.Select(x => x.DisplayName).ToArray();
        selected = await _mainPage.DisplayActionSheet(ScopeLabel(type) + " auswählen", "Abbrechen", null, labels);
        // If two scopes share a display name, IndexOf finds the first, so the later one cannot be
        // picked.
        index = Array.IndexOf(labels, selected);
        if (index < 0) return null;
        _scopeDisplayNames[type + ":" + scopes[index].ScopeReference] = scopes[index].DisplayName;
        return (type, scopes[index].ScopeReference);
    }

    /// <summary>
    /// Grant flow: check that the role is writable, choose a scope, confirm, save with grant set to
    /// true, then reload.
    /// </summary>
    private async void GrantPermission_Clicked(object? sender, EventArgs e)
    {
        if (_permissionRole is null) return;
        if (PermissionTargetsList.SelectedItem is not PermissionOption option) return;
        // Roles other than Custom are read-only, except system.admin.
        if (_permissionRole.RoleType != "Custom" && _permissionRole.RoleId != "system.admin")
        {
            await _mainPage.DisplayAlert("Schreibgeschützt", "Diese Standardrolle wird nicht verändert. Die Rolle Administrator darf ausschließlich im Development-/Integration-Testmodus ausdrücklich konfiguriert werden.", "OK");
            return;
        }
        var scope = await ChoosePermissionScopeAsync(option.Target);
        if (scope is null) return;
        // Falls back to the plain type label when no display name was cached for this type and
        // reference.
        var scopeDescription = _scopeDisplayNames.GetValueOrDefault(scope.Value.Type + ":" + scope.Value.Reference, ScopeLabel(scope.Value.Type));
        if (!await _mainPage.DisplayAlert(
                "Berechtigung vergeben",
                $"Rolle: {_permissionRole.DisplayName}\nBerechtigung: {option.Target.DisplayName}\nGeltungsbereich: {scopeDescription}\n\nMit „Vergeben“ wird diese Berechtigung gespeichert, protokolliert und für passende Rollenzuweisungen wirksam.",
                "Vergeben",
                "Abbrechen"))
            return;
        try
        {
            await _service.UpdateRolePermissionAsync(_permissionRole.RoleId, option.Target.TargetId, true, scope.Value.Type, scope.Value.Reference, _revision);
            await LoadAsync();
            // LoadAsync replaces _roles, so the role is found again by RoleId to select the fresh
            // instance.
            PermissionRolesList.SelectedItem = _roles.FirstOrDefault(x => x.RoleId == _permissionRole.RoleId);
            Show(RolePermissionsPanel);
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Berechtigung nicht gespeichert", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Revoke reuses the scope stored on the existing grant instead of asking for one.
    /// </summary>
    private async void RevokePermission_Clicked(object? sender, EventArgs e)
    {
        if (_permissionRole is null) return;
        // Only targets that already carry a grant can be revoked.
        if (PermissionTargetsList.SelectedItem is not PermissionOption { Grant: not null } option) return;
        // Unlike granting, read-only roles are skipped here without an alert.
        if (_permissionRole.RoleType != "Custom" && _permissionRole.RoleId != "system.admin") return;
        if (!await _mainPage.DisplayAlert("Berechtigung entziehen", option.Target.DisplayName + " wirklich entziehen? Offene Domainobjekte bleiben unverändert; ausführbare Aufgaben können verschwinden und Konfigurationsblocker zurückkehren.", "Entziehen", "Abbrechen")) return;
        try
        {
            await _service.UpdateRolePermissionAsync(_permissionRole.RoleId, option.Target.TargetId, false, option.Grant.ScopeType, option.Grant.ScopeReference, _revision);
            await LoadAsync();
            PermissionRolesList.SelectedItem = _roles.FirstOrDefault(x => x.RoleId == _permissionRole.RoleId);
            Show(RolePermissionsPanel);
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Berechtigung nicht entzogen", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Builds a plain-text report of the chosen member's roles and effective permissions. A failed
    /// load is written into the same text area instead of a dialog.
    /// </summary>
    private async void RunDiagnostic_Clicked(object? sender, EventArgs e)
    {
        if (_diagnosticMember is null)
        {
            await _mainPage.DisplayAlert("Mitglied auswählen", "Bitte das Mitglied über die Namenssuche auswählen.", "OK");
            return;
        }
        try
        {
            var overview = await _service.GetMemberAuthorizationOverviewAsync(_diagnosticMember.MemberId);
            var result = new System.Text.StringBuilder();
            result.AppendLine(overview.DisplayName);
            result.AppendLine(overview.Active ? "Status: aktiv" : "Status: nicht aktiv");
            result.AppendLine();
            result.AppendLine("ROLLEN UND GELTUNGSBEREICHE");
            if (overview.Roles.Count == 0)
                result.AppendLine("Keine Rollen zugeordnet.");
            foreach (var role in overview.Roles)
                result.AppendLine($"• {role.DisplayName} · {role.ScopeDisplayName} · {(role.Active ? "aktiv" : "inaktiv")}");
            result.AppendLine();
            result.AppendLine("WIRKSAME BERECHTIGUNGEN");
            if (overview.Permissions.Count == 0)
                result.AppendLine("Keine wirksamen Berechtigungen.");
            foreach (var permission in overview.Permissions)
            {
                result.AppendLine($"• {permission.DisplayName}");
                if (!string.IsNullOrWhiteSpace(permission.Description))
                    result.AppendLine($"  {permission.Description}");
                result.AppendLine($"  Geltungsbereich: {string.Join(", ", permission.ScopeDisplayNames)}");
                result.AppendLine($"  Durch Rolle: {string.Join(", ", permission.ContributingRoleNames)}");
            }
            DiagnosticResult.Text = result.ToString();
        }
        catch (Exception ex)
        {
            DiagnosticResult.Text = "Berechtigungsübersicht konnte nicht geladen werden: " + ex.Message;
        }
    }

    /// <summary>
    /// Debounced member search. Each keystroke cancels the pending search and waits 300 ms, so
    /// typing "Mü" and then "Mül" within that time searches only "Mül".
    /// </summary>
    private async void DiagnosticMember_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Set while code writes the text after a suggestion is picked, so that write does not
        // start a search or clear the selection.
        if (_settingDiagnosticMemberText) return;
        // Any edit drops the chosen member, so a diagnostic needs a fresh pick from the
        // suggestions.
        _diagnosticMember = null;
        _diagnosticMemberSearchCancellation?.Cancel();
        // The earlier handler's Delay or search sees the cancellation and ends in the
        // OperationCanceledException branch.
        _diagnosticMemberSearchCancellation?.Dispose();
        _diagnosticMemberSearchCancellation = new CancellationTokenSource();
        var token = _diagnosticMemberSearchCancellation.Token;
        var query = (e.NewTextValue ?? "").Trim();
        DiagnosticMemberSuggestions.IsVisible = false;
        // Queries shorter than two characters only hide the suggestions.
        if (query.Length < 2)
            return;
        try
        {
            await Task.Delay(300, token);
            var results = await _service.SearchMembersAsync(query, token);
            DiagnosticMemberSuggestions.ItemsSource = results.Select(x => new MemberSuggestion(x)).ToList();
            DiagnosticMemberSuggestions.IsVisible = results.Count > 0;
        }
        catch (OperationCanceledException)
        {
            // Ein älteres Suchergebnis wird zugunsten der neuesten Eingabe verworfen.
        }
        catch (Exception ex)
        {
            DiagnosticResult.Text = "Mitgliedersuche fehlgeschlagen: " + ex.Message;
        }
    }

    private void DiagnosticMemberSuggestion_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not MemberSuggestion selected)
            return;
        _diagnosticMember = selected.Member;
        // The flag is set around the assignment so the TextChanged handler it raises returns early
        // and keeps _diagnosticMember.
        _settingDiagnosticMemberText = true;
        DiagnosticMember.Text = selected.DisplayName;
        _settingDiagnosticMemberText = false;
        // Clearing the selection lets the same suggestion be picked again. The resulting empty
        // SelectionChanged is ignored by the check at the top.
        DiagnosticMemberSuggestions.SelectedItem = null;
        DiagnosticMemberSuggestions.IsVisible = false;
    }

    /// <summary>
    /// Unknown keys are shown as the raw key.
    /// </summary>
    private static string ScopeLabel(string key) =>
        ScopeOptions.FirstOrDefault(x => x.Key == key)?.DisplayName ?? key;

    private void FunctionAreas_Clicked(object? sender, EventArgs e) => Show(FunctionAreasPanel);

    private async void FunctionAreaHelp_Clicked(object? sender, EventArgs e) =>
        await _mainPage.DisplayAlert(
            "Hilfe: Funktionsbereiche",
            "Der Funktionsbereich steuert die Sichtbarkeit und Anordnung der Einträge auf der MainPage. Die eigentliche Berechtigung wird weiterhin ausschließlich im Bereich Funktionen vergeben. Ein Eintrag ist für Benutzer nur sichtbar, wenn er hier der Rolle zugeordnet, unter Funktionen freigegeben und durch die Lizenz abgedeckt ist.",
            "OK");
    private void Matrix_Clicked(object? sender, EventArgs e) => Show(MatrixPanel);
    private void Audit_Clicked(object? sender, EventArgs e) => Show(AuditPanel);
    private void Organization_Clicked(object? sender, EventArgs e) => Show(OrganizationPanel);

    private async void Reload_Clicked(object? sender, EventArgs e) => await LoadAsync();
    private async void ScopeDisabled_Clicked(object? sender, EventArgs e) => await SetScopeModeAsync("Disabled");
    private async void ScopeObserve_Clicked(object? sender, EventArgs e) => await SetScopeModeAsync("Observe");
    private async void ScopeEnforced_Clicked(object? sender, EventArgs e) => await SetScopeModeAsync("Enforced");
    /// <summary>
    /// The mode strings are sent unchanged after confirmation. On failure the exception text is not
    /// shown; the user is asked to reload instead.
    /// </summary>
    private async Task SetScopeModeAsync(string mode)
    {
        if (!await _mainPage.DisplayAlert("QUAVIVEL-Geltungsbereich", "Den Geltungsbereichsmodus wirklich auf " + mode + " setzen?", "Ja", "Abbrechen")) return;
        try
        {
            await _service.SetQuavivelScopeModeAsync(mode);
            await LoadAsync();
        }
        catch (Exception)
        {
            await _mainPage.DisplayAlert("QUAVIVEL-Geltungsbereich", "Die Einstellung konnte nicht geändert werden. Bitte aktualisieren und erneut prüfen.", "OK");
        }
    }

    /// <summary>
    /// This policy target list includes system-critical targets and matches on name or domain,
    /// unlike the permission list.
    /// </summary>
    private void TargetSearch_TextChanged(object? sender, TextChangedEventArgs e)
    {
        var q = (e.NewTextValue ?? "").Trim();
        TargetsList.ItemsSource = _targets.Where(x =>
            x.Configurable
            && (q.Length == 0 || x.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Domain.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    private void Target_Selected(object? sender, SelectionChangedEventArgs e)
    {
        _selectedTarget = e.CurrentSelection.FirstOrDefault() as dto.Platform.AccessTargetDto;
        if (_selectedTarget is null) return;
        // Both sets are ordinal copies of the policy's role ids. A target without a policy starts
        // empty.
        _originalRoles = new HashSet<string>(_policies.FirstOrDefault(x => x.TargetId == _selectedTarget.TargetId)?.RoleIds ?? [], StringComparer.Ordinal);
        _draftRoles = new HashSet<string>(_originalRoles, StringComparer.Ordinal);
        RefreshDualLists();
    }

    private void RefreshDualLists()
    {
        // System roles always appear as allowed, whatever the draft holds, and are never offered
        // as available.
        AvailableRolesList.ItemsSource = _roles.Where(x => !x.IsSystem && !_draftRoles.Contains(x.RoleId)).ToList();
        AllowedRolesList.ItemsSource = _roles.Where(x => x.IsSystem || _draftRoles.Contains(x.RoleId)).OrderByDescending(x => x.IsSystem).ToList();
        // Example: original {a, b} and draft {b, c} show "Hinzugefügt: c" and "Entfernt: a"; an
        // empty side shows "–".
        var added = _draftRoles.Except(_originalRoles).Select(RoleName).ToList();
        var removed = _originalRoles.Except(_draftRoles).Select(RoleName).ToList();
        DiffLabel.Text = "Hinzugefügt: " + (added.Count == 0 ? "–" : string.Join(", ", added)) + "\nEntfernt: " + (removed.Count == 0 ? "–" : string.Join(", ", removed));
    }

    private string RoleName(string id) => _roles.FirstOrDefault(x => x.RoleId == id)?.DisplayName ?? id;

    private void AddRole_Clicked(object? sender, EventArgs e)
    {
        if (AvailableRolesList.SelectedItem is dto.Platform.AccessRoleDto role) { _draftRoles.Add(role.RoleId); RefreshDualLists(); }
    }

    private void RemoveRole_Clicked(object? sender, EventArgs e)
    {
        // System roles cannot be removed from the allowed side.
        if (AllowedRolesList.SelectedItem is dto.Platform.AccessRoleDto role && !role.IsSystem) { _draftRoles.Remove(role.RoleId); RefreshDualLists(); }
    }

    /// <summary>
    /// Discards the draft by copying the original set again.
    /// </summary>
    private void CancelPolicy_Clicked(object? sender, EventArgs e) { _draftRoles = new HashSet<string>(_originalRoles, StringComparer.Ordinal); RefreshDualLists(); }

    private void ApplyAuditFilter_Clicked(object? sender, EventArgs e)
    {
        var eventFilter = AuditEventFilter.Text?.Trim() ?? "";
        var targetFilter = AuditTargetFilter.Text?.Trim() ?? "";
        var roleFilter = AuditRoleFilter.Text?.Trim() ?? "";
        // When a target or role filter is set, events with a null TargetId or ActorRole are
        // excluded by the == true comparison.
        AuditList.ItemsSource = _auditEvents.Where(x =>
            (eventFilter.Length == 0 || x.EventType.Contains(eventFilter, StringComparison.OrdinalIgnoreCase)) &&
            (targetFilter.Length == 0 || x.TargetId?.Contains(targetFilter, StringComparison.OrdinalIgnoreCase) == true) &&
            (roleFilter.Length == 0 || x.ActorRole?.Contains(roleFilter, StringComparison.OrdinalIgnoreCase) == true)).ToList();
    }

    private void ClearAuditFilter_Clicked(object? sender, EventArgs e)
    {
        AuditEventFilter.Text = "";
        AuditTargetFilter.Text = "";
        AuditRoleFilter.Text = "";
        // Restores the full, unfiltered collection.
        AuditList.ItemsSource = _auditEvents;
    }

    private async void SavePolicy_Clicked(object? sender, EventArgs e)
    {
        if (_selectedTarget is null) return;
        // The confirmation dialog shows the current diff text.
        if (!await _mainPage.DisplayAlert("Richtlinie speichern", DiffLabel.Text, "Speichern", "Abbrechen")) return;
        try
        {
            // The role ids are sorted so the saved list does not depend on the set's order. The
            // returned revision is stored before LoadAsync runs.
            var updated = await _service.SavePolicyAsync(_selectedTarget.TargetId, _draftRoles.Order().ToList(), _revision);
            _revision = updated.Revision;
            await LoadAsync();
        }
        catch (Exception ex) { await _mainPage.DisplayAlert("Speichern nicht möglich", ex.Message, "OK"); }
    }
}
