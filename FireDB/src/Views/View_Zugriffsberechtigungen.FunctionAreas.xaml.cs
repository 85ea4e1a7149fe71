/*
 * Handles the role side of the access-control view: it shows a role's permitted functions, scoped
 * assignments and members, draws a text matrix of targets against roles, and edits a role's
 * ordered function-area list. Function-area editing works on a draft list copied from the loaded
 * original. Add, remove, move and cancel only change the draft and then redraw both lists through
 * RefreshFunctionAreaLists. Save sends the draft with the stored revision and reloads the view.
 * The shared fields _policies, _targets, _roles and _functionAreaCatalog supply the data these
 * methods read.
 */
using FireDB.Services;
using FireDB.Shared.DTOs.Platform;
using System.Text;
namespace FireDB.Views;
public partial class View_Zugriffsberechtigungen : ContentView
{
    private async void Role_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not AccessRoleDto role) return;
        // The selection is cleared below so the role can be opened again; "Rolle zuweisen" keeps it marked here.
        _markedRole = role;
        try
        {
            var members = await _service.GetRoleMembersAsync(role.RoleId);
            var assignments = await _service.GetRoleAssignmentsAsync(role.RoleId);
            // Each policy that lists the role yields its target's display name; if no target has
            // that TargetId, the raw id is shown instead.
            var functions = _policies.Where(x => x.RoleIds.Contains(role.RoleId)).Select(x => _targets.FirstOrDefault(t => t.TargetId == x.TargetId)?.DisplayName ?? x.TargetId);
            var assignmentText = assignments.Count == 0
                ? "Keine Zuordnungen mit Geltungsbereich."
                : string.Join("\n", assignments.Select(x => $"• {x.MemberDisplayName} · {x.ScopeDisplayName} · {x.Readiness} · {x.EffectiveFrom:d}–{x.EffectiveTo?.ToString("d") ?? "offen"}"));
            // This alert's only button is "Mitglieder anzeigen", so the member step always follows
            // once it is dismissed.
            await _mainPage.DisplayAlert(role.DisplayName,
                "Freigegebene Funktionen:\n" + string.Join("\n", functions.Select(x => "• " + x)) + "\n\nRollenzuweisungen und Geltungsbereiche:\n" + assignmentText,
                "Mitglieder anzeigen");
            if (members.Count == 0) { await _mainPage.DisplayAlert(role.DisplayName, "Dieser Rolle sind keine aktiven Mitglieder zugeordnet.", "OK"); return; }
            var labels = members.Select(x => $"{x.DisplayName} ({x.Status})").ToArray();
            var selected = await _mainPage.DisplayActionSheet("Mitglied auswählen", "Abbrechen", null, labels);
            // The chosen label is mapped back by position; cancelling returns a value not in
            // labels, giving -1 and opening nothing. If two members share name and status, the
            // first of them is opened.
            var index = Array.IndexOf(labels, selected);
            if (index >= 0) _mainPage.OpenMitgliedDetailFromAssistant(new Dictionary<string, object> { ["mitglied_id"] = members[index].MemberId });
        }
        catch (Exception ex) { await _mainPage.DisplayAlert("Laden nicht möglich", ex.Message, "OK"); }
        finally { RolesList.SelectedItem = null; }
    }
    private void BuildMatrix()
    {
        // Builds a pipe-separated table: a header of role names, then one row per target with a
        // mark per role.
        var text = new StringBuilder("Funktion");
        foreach (var role in _roles) text.Append($" | {role.DisplayName}");
        text.AppendLine();
        foreach (var target in _targets)
        {
            // Only the first policy for a target is used; a target without a policy gets an empty
            // set. For example, with a system role and a role X, such a target renders "Name | ✓ |
            // –".
            var roles = _policies.FirstOrDefault(x => x.TargetId == target.TargetId)?.RoleIds ?? [];
            text.Append(target.DisplayName);
            foreach (var role in _roles) text.Append($" | {(role.IsSystem || roles.Contains(role.RoleId) ? "✓" : "–")}");
            text.AppendLine();
        }
        MatrixLabel.Text = text.ToString();
    }
    private async void FunctionAreaRole_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not FunctionAreaRoleSummaryDto role) return;
        _selectedFunctionAreaRole = role;
        // A system role has no editable area, so both lists are emptied and the revision is left
        // as it was.
        if (role.IsSystem)
        {
            _functionAreaOriginal = [];
            _functionAreaDraft = [];
            RefreshFunctionAreaLists();
            await _mainPage.DisplayAlert("Admin", "Admin verwendet den vollständigen Admin-Bereich und besitzt keinen konfigurierbaren Funktionsbereich.", "OK");
            return;
        }
        try
        {
            var detail = await _service.GetFunctionAreaRoleAsync(role.RoleId);
            _functionAreaRevision = detail.FunctionAreaRevision;
            // The stored order is rebuilt from SortOrder, and the draft is a separate copy so that
            // edits can be discarded.
            _functionAreaOriginal = detail.Items.OrderBy(x => x.SortOrder).Select(x => x.NavigationId).ToList();
            _functionAreaDraft = _functionAreaOriginal.ToList();
            RefreshFunctionAreaLists();
        }
        catch (Exception ex)
        {
            // Clearing the selection on failure makes a later save return early.
            _selectedFunctionAreaRole = null;
            _functionAreaOriginal = [];
            _functionAreaDraft = [];
            RefreshFunctionAreaLists();
            await _mainPage.DisplayAlert("Laden nicht möglich", ex.Message, "OK");
        }
    }
    /// <summary>
    /// A missing policy gives null, and null == true is false, so a target without a policy counts
    /// as not permitted.
    /// </summary>
    private bool RoleHasPermission(string targetId) => _selectedFunctionAreaRole is { } role && _policies.FirstOrDefault(x => x.TargetId == targetId)?.RoleIds.Contains(role.RoleId) == true;
    private FunctionAreaOption Option(FunctionAreaCatalogItemDto x)
    {
        var permitted = RoleHasPermission(x.TargetId);
        return new FunctionAreaOption(x.NavigationId, x.DisplayName, x.TargetId, permitted,
            permitted ? "✓ Zugriff vorhanden" : "⚠ keine Access-Berechtigung",
            permitted ? Colors.DarkGreen : Colors.DarkOrange);
    }
    private void RefreshFunctionAreaLists()
    {
        // Only assignable, non-critical catalog entries become options; ToDictionary throws if two
        // of them share a NavigationId.
        var options = _functionAreaCatalog.Where(x => x.Assignable && !x.SystemCritical).ToDictionary(x => x.NavigationId, Option);
        FunctionAreaAvailableList.ItemsSource = options.Values.Where(x => !_functionAreaDraft.Contains(x.NavigationId)).OrderBy(x => x.DisplayName).ToList();
        // The assigned list keeps draft order; draft ids without an option are hidden here but
        // stay in the draft and are still saved.
        FunctionAreaAssignedList.ItemsSource = _functionAreaDraft.Where(options.ContainsKey).Select(x => options[x]).ToList();
    }
    private async void AddFunctionArea_Clicked(object sender, EventArgs e)
    {
        if (FunctionAreaAvailableList.SelectedItem is not FunctionAreaOption selected) return;
        // Adding is blocked without access permission; removing has no such check.
        if (!selected.HasPermission)
        {
            await _mainPage.DisplayAlert("Berechtigung erforderlich", $"Diese Rolle besitzt für „{selected.DisplayName}“ derzeit keine Zugriffsberechtigung. Erteilen Sie diese zuerst unter Funktionen.", "OK");
            return;
        }
        // The selected item comes from the available list, which excludes draft ids, so this does
        // not add duplicates.
        _functionAreaDraft.Add(selected.NavigationId);
        RefreshFunctionAreaLists();
    }
    private void RemoveFunctionArea_Clicked(object sender, EventArgs e)
    {
        if (FunctionAreaAssignedList.SelectedItem is FunctionAreaOption selected)
        {
            _functionAreaDraft.Remove(selected.NavigationId);
            RefreshFunctionAreaLists();
        }
    }
    private void MoveFunctionAreaUp_Clicked(object sender, EventArgs e) => MoveFunctionArea(-1);
    private void MoveFunctionAreaDown_Clicked(object sender, EventArgs e) => MoveFunctionArea(1);
    /// <summary>
    /// For example, with draft [A,B,C], B selected and delta -1: current 1, target 0, giving
    /// [B,A,C]. Moving the first item up gives target -1 and does nothing.
    /// </summary>
    private void MoveFunctionArea(int delta)
    {
        if (FunctionAreaAssignedList.SelectedItem is not FunctionAreaOption selected) return;
        var current = _functionAreaDraft.IndexOf(selected.NavigationId);
        var target = current + delta;
        if (current < 0 || target < 0 || target >= _functionAreaDraft.Count) return;
        (_functionAreaDraft[current], _functionAreaDraft[target]) = (_functionAreaDraft[target], _functionAreaDraft[current]);
        RefreshFunctionAreaLists();
    }
    private void CancelFunctionArea_Clicked(object sender, EventArgs e)
    {
        // A fresh copy is taken so that later draft edits leave the original untouched.
        _functionAreaDraft = _functionAreaOriginal.ToList();
        RefreshFunctionAreaLists();
    }
    private async void SaveFunctionArea_Clicked(object sender, EventArgs e)
    {
        if (_selectedFunctionAreaRole is null || _selectedFunctionAreaRole.IsSystem) return;
        try
        {
            // The stored revision goes with the draft; the returned revision replaces it so the
            // next save sends the new value.
            var saved = await _service.SaveFunctionAreaRoleAsync(_selectedFunctionAreaRole.RoleId, _functionAreaDraft, _functionAreaRevision);
            _functionAreaRevision = saved.FunctionAreaRevision;
            // The original becomes a copy of the saved draft, so a later cancel returns to the
            // saved state.
            _functionAreaOriginal = _functionAreaDraft.ToList();
            await LoadAsync();
        }
        catch (Exception ex) { await _mainPage.DisplayAlert("Speichern nicht möglich", ex.Message, "OK"); }
    }
    /// <summary>
    /// Shows fixed help text only; no state is read or changed.
    /// </summary>
    private async void Help_Clicked(object sender, EventArgs e) => await _mainPage.DisplayAlert("Hilfe zur Zugriffssteuerung", "Ein Funktionsbereich schaltet einen Bereich grundsätzlich frei; eine Berechtigung erlaubt darin eine konkrete Tätigkeit. Rolle und Geltungsbereich sind getrennte Voraussetzungen. „Eigenes Profil“ gilt nur für die eigenen Daten, „Ortswehr“ für die autoritativ zugeordnete Ortswehr, „Stadt-/Gemeindeebene“ für alle Ortswehren dieser Installation und „Gesamte Installation“ nur für ausdrücklich vorgesehene Systemrollen. Ein weiter Geltungsbereich erteilt niemals automatisch eine fachliche Berechtigung. Der Beobachtungsmodus protokolliert hypothetische Ablehnungen, die Durchsetzung blockiert sie serverseitig. Admin ist eine geschützte Systemrolle. Parallele Änderungen erzeugen einen verständlichen Konflikthinweis.", "OK");
}
