/*
 * Code-behind for an access-administration view: it loads targets, roles, policies, audit events,
 * function-area data, organization readiness and scope status from AccessAdministrationService and
 * binds them to lists and labels. Navigation buttons switch which single panel is visible.
 * Creating and assigning roles run as chains of MainPage dialogs, where a cancelled or empty step
 * ends the flow without a service call, and a successful call reloads all data. Selecting a
 * permission role loads its grants first, then the scope display names built from those grants,
 * then refreshes the target list.
 */
using System.Linq;
using FireDB.Services;
using FireDB.Shared.DTOs.Platform;

namespace FireDB.Views;

public partial class View_Zugriffsberechtigungen : ContentView
{
    private readonly MainPage _mainPage;
    private readonly AccessAdministrationService _service;
    /// <summary>
    /// The list fields start as empty arrays so that counts and bindings work before LoadAsync has
    /// finished.
    /// </summary>
    private IReadOnlyList<AccessTargetDto> _targets = Array.Empty<AccessTargetDto>();
    private IReadOnlyList<AccessRoleDto> _roles = Array.Empty<AccessRoleDto>();
    private IReadOnlyList<TargetPolicyDto> _policies = Array.Empty<TargetPolicyDto>();
    private IReadOnlyList<AccessAuditDto> _auditEvents = Array.Empty<AccessAuditDto>();
    private IReadOnlyList<FunctionAreaCatalogItemDto> _functionAreaCatalog = Array.Empty<FunctionAreaCatalogItemDto>();
    private IReadOnlyList<FunctionAreaRoleSummaryDto> _functionAreaRoles = Array.Empty<FunctionAreaRoleSummaryDto>();
    private FunctionAreaRoleSummaryDto? _selectedFunctionAreaRole;
    private List<string> _functionAreaOriginal = [];
    private List<string> _functionAreaDraft = [];
    private long _functionAreaRevision = 1;
    private AccessTargetDto? _selectedTarget;
    private HashSet<string> _draftRoles = [];
    private HashSet<string> _originalRoles = [];
    private long _revision = 1;
    private AccessRoleDto? _permissionRole;
    private AccessRoleDto? _markedRole;
    private IReadOnlyList<RoleCapabilityGrantDto> _roleGrants = Array.Empty<RoleCapabilityGrantDto>();
    /// <summary>
    /// Keys have the form "ScopeType:ScopeReference" and match case-insensitively, so "station:x"
    /// and "Station:x" address the same entry.
    /// </summary>
    private readonly Dictionary<string,string> _scopeDisplayNames=new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _diagnosticMemberSearchCancellation;
    private QuavivelMemberLookupDto? _diagnosticMember;
    private bool _settingDiagnosticMemberText;

    public View_Zugriffsberechtigungen(MainPage mainPage, AccessAdministrationService service)
    {
        InitializeComponent();
        _mainPage = mainPage;
        _service = service;
        // Loading starts on each Loaded event rather than in the constructor, and LoadAsync
        // catches its own errors, so this async lambda does not throw.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // The service calls are awaited one after another; if one throws, the later ones are
            // skipped, fields and bindings set so far stay in place, and a single alert is shown.
            _targets = await _service.GetCatalogAsync();
            _roles = await _service.GetRolesAsync();
            _policies = await _service.GetPoliciesAsync();
            // The revision is taken from the first policy only and falls back to 1 when the server
            // returns no policies.
            _revision = _policies.FirstOrDefault()?.Revision ?? 1;
            // Only configurable targets are listed, while the summary count below includes every
            // target.
            TargetsList.ItemsSource = _targets.Where(x => x.Configurable).ToList();
            RolesList.ItemsSource = _roles;
            PermissionRolesList.ItemsSource = _roles;
            _auditEvents=await _service.GetAuditAsync();
            AuditList.ItemsSource=_auditEvents;
            _functionAreaCatalog=await _service.GetFunctionAreaCatalogAsync();
            _functionAreaRoles=await _service.GetFunctionAreaRolesAsync();
            FunctionAreaRolesList.ItemsSource=_functionAreaRoles;
            var organization=await _service.GetOrganizationReadinessAsync();
            OrganizationReadinessLabel.Text = $"Mitglieder gesamt: {organization.MembersTotal}\nAktive Mitglieder: {organization.ActiveMembers}\nOrtswehr zugeordnet: {organization.StationAssigned}\nZuordnung fehlt: {organization.StationMissing}\nAktive ohne Zuordnung: {organization.ActiveStationMissing}\nUngültige Zuordnung: {organization.StationInvalid}\nBereit für TFGIP-037B: {(organization.ReadyFor037B ? "Ja" : "Nein")}";
            var quavivelScope=await _service.GetQuavivelScopeStatusAsync();
            // Each key and count pair becomes "key: count", for example a key A with 3 denials
            // gives "A: 3"; an empty dictionary shows "keine".
            var denials=quavivelScope.ObserveDenialsLast24h.Count==0?"keine":string.Join(", ",quavivelScope.ObserveDenialsLast24h.Select(x=>$"{x.Key}: {x.Value}"));
            QuavivelScopeStatusLabel.Text="QUAVIVEL Scope-Modus: "+quavivelScope.Mode+"\nHypothetische Denials (24 h): "+denials;
            SummaryLabel.Text = $"Modus: serverseitig verwaltet\nPolicy-Revision: {_revision}\nTargets: {_targets.Count}\nRollen: {_roles.Count}\nUnbekannte Targets: 0\n\nAdmin ist eine geschützte Systemrolle und immer zugelassen.";
            // BuildMatrix runs last, after all fields it may read have been assigned.
            BuildMatrix();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Zugriffssteuerung", "Daten konnten nicht geladen werden: " + ex.Message, "OK");
        }
    }

    private void Show(VisualElement panel)
    {
        // Exactly one of the nine panels stays visible; a panel that is not in this array would
        // leave all of them hidden.
        foreach (var item in new VisualElement[] { OverviewPanel, FunctionsPanel, RolesPanel, RolePermissionsPanel, EffectiveRightsPanel, FunctionAreasPanel, MatrixPanel, AuditPanel, OrganizationPanel })
        {
            item.IsVisible = item == panel;
        }
    }

    private void Overview_Clicked(object sender, EventArgs e) => Show(OverviewPanel);
    private void Functions_Clicked(object sender, EventArgs e) => Show(FunctionsPanel);
    private void Roles_Clicked(object sender, EventArgs e) => Show(RolesPanel);
    private void RolePermissions_Clicked(object sender, EventArgs e) => Show(RolePermissionsPanel);
    private void EffectiveRights_Clicked(object sender, EventArgs e) => Show(EffectiveRightsPanel);

    private async void CreateRole_Clicked(object sender, EventArgs e)
    {
        var name=await _mainPage.DisplayPromptAsync("Neue benutzerdefinierte Rolle","Verständlicher Rollenname:","Weiter","Abbrechen");
        if(string.IsNullOrWhiteSpace(name)) return;
        // Each character that is not a letter or digit becomes '-' and outer dashes are trimmed,
        // so "Jugend Wart 2" yields "custom.jugend-wart-2".
        var suggested="custom."+new string(name.Trim().ToLowerInvariant().Select(c=>char.IsLetterOrDigit(c)?c:'-').ToArray()).Trim('-');
        // The suggestion is only placeholder text, so an empty entry still ends the flow here.
        var id=await _mainPage.DisplayPromptAsync("Stabile Rollenkennung","Diese technische Kennung bleibt bei späterer Umbenennung stabil:","Weiter","Abbrechen",placeholder:suggested);
        if(string.IsNullOrWhiteSpace(id)) return;
        var description=await _mainPage.DisplayPromptAsync("Beschreibung","Fachlicher Zweck der Rolle:","Speichern","Abbrechen");
        // An empty description is accepted; only cancelling, which returns null, stops the flow.
        if(description is null) return;
        if(!await _mainPage.DisplayAlert("Rolle und Berechtigung","Rollen beschreiben fachliche Funktionen oder Verantwortlichkeiten. Technische Zugriffsrechte werden separat unter Funktionen gesteuert.","Rolle anlegen","Abbrechen")) return;
        // New roles are allowed all three scope types; after success the data reloads and the
        // roles panel is shown again.
        try { await _service.CreateRoleAsync(new AccessRoleCreateDto(id.Trim(),name.Trim(),description.Trim(),["Global","LegalEntity","Station"])); await LoadAsync(); Show(RolesPanel); }
        catch(Exception ex){ await _mainPage.DisplayAlert("Rolle nicht angelegt",ex.Message,"OK"); }
    }

    private async void AssignRole_Clicked(object sender, EventArgs e)
    {
        if(_markedRole is not AccessRoleDto role){await _mainPage.DisplayAlert("Rolle auswählen","Bitte zuerst die zuzuweisende Rolle markieren.","OK");return;}
        if(!role.Active){await _mainPage.DisplayAlert("Rolle inaktiv","Eine inaktive Rolle kann nicht zugewiesen werden.","OK");return;}
        var term=await _mainPage.DisplayPromptAsync("Mitglied suchen","Name oder Suchbegriff:","Suchen","Abbrechen");
        if(string.IsNullOrWhiteSpace(term))return;
        try{
        var members=await _service.SearchMembersAsync(term);if(members.Count==0){await _mainPage.DisplayAlert("Mitglied suchen","Kein passendes Mitglied gefunden.","OK");return;}
        // Numbering the labels keeps them distinct when display names repeat; IndexOf maps the
        // chosen label back to its member, and cancel gives -1.
        var labels=members.Select((x,i)=>$"{i+1}. {x.DisplayName}").ToArray();var label=await _mainPage.DisplayActionSheet("Mitglied auswählen","Abbrechen",null,labels);var index=Array.IndexOf(labels,label);if(index<0)return;
        // A role without scope types defaults to Global, and only Global, Station and LegalEntity
        // pass the filter; if none remain, the sheet offers only cancel.
        var allowed=(role.AllowedScopeTypes is {Count:>0}?role.AllowedScopeTypes:new[]{"Global"}).Where(x=>x=="Global"||x=="Station"||x=="LegalEntity").ToArray();var allowedLabels=allowed.Select(ScopeLabel).ToArray();var scopeLabel=await _mainPage.DisplayActionSheet("Geltungsbereich","Abbrechen",null,allowedLabels);var scopeIndex=Array.IndexOf(allowedLabels,scopeLabel);if(scopeIndex<0)return;
        // The available entries for the chosen scope type come from the server, and the chosen
        // display name is mapped back to its entry by position.
        var scopeType=allowed[scopeIndex];var scopes=await _service.GetRoleAssignmentScopesAsync(scopeType);var scopeNames=scopes.Select(x=>x.DisplayName).ToArray();var chosenScope=await _mainPage.DisplayActionSheet(ScopeLabel(scopeType)+" auswählen","Abbrechen",null,scopeNames);var scopeEntryIndex=Array.IndexOf(scopeNames,chosenScope);if(scopeEntryIndex<0)return;
        var fromText=await _mainPage.DisplayPromptAsync("Gültigkeit","Gültig ab (JJJJ-MM-TT), leer = sofort:","Weiter","Abbrechen");if(fromText is null)return;
        var toText=await _mainPage.DisplayPromptAsync("Gültigkeit","Gültig bis (JJJJ-MM-TT), leer = unbefristet:","Zuweisen","Abbrechen");if(toText is null)return;
        // Empty or unparseable text gives null, which the prompts describe as immediately and
        // without end; a date-only string parses to midnight with the local offset.
        DateTimeOffset? from=DateTimeOffset.TryParse(fromText,out var parsedFrom)?parsedFrom:null;
        DateTimeOffset? to=DateTimeOffset.TryParse(toText,out var parsedTo)?parsedTo:null;
        var scopeEntry=scopes[scopeEntryIndex];
        // This inner handler reports assignment failures, while the outer one reports failures in
        // the search and scope lookups.
        try{await _service.AssignRoleAsync(role.RoleId,new AccessRoleAssignmentCreateDto(members[index].MemberId.ToString("D"),scopeType,scopeEntry.ScopeReference,from,to));await LoadAsync();Show(RolesPanel);}catch(Exception ex){await _mainPage.DisplayAlert("Zuordnung nicht möglich",ex.Message,"OK");}
        }catch(Exception ex){await _mainPage.DisplayAlert("Zuordnung nicht möglich",ex.Message,"OK");}
    }

    private async void PermissionRole_Selected(object sender, SelectionChangedEventArgs e)
    {
        // An emptied selection is ignored, so the previous role and its grants stay shown.
        if (e.CurrentSelection.FirstOrDefault() is not AccessRoleDto role) return;
        _permissionRole=role;
        // If loading fails, the method returns before the hint and the target list are refreshed.
        try{_roleGrants=await _service.GetRolePermissionsAsync(role.RoleId);}
        catch(Exception ex){await _mainPage.DisplayAlert("Zugriffssteuerung","Berechtigungen konnten nicht geladen werden: "+ex.Message,"OK");return;}
        // Scope names are loaded after the grants because the scope types to look up come from
        // those grants.
        await LoadScopeDisplayNamesAsync();
        // Custom roles show their grant count, the system admin role gets its own note, and every
        // other role is marked read-only.
        PermissionRoleHint.Text=role.RoleType=="Custom"
            ? $"{role.DisplayName} · ausdrücklich vergebene Berechtigungen: {_roleGrants.Count}"
            : role.RoleId=="system.admin"? role.DisplayName + " · vollständiger Development-/Integration-Testzugriff; Berechtigungen dürfen ausdrücklich hinterlegt werden" : role.DisplayName + " · Standardvorgabe (schreibgeschützt)";
        RefreshPermissionTargets();
    }

    private async Task LoadScopeDisplayNamesAsync()
    {
        // The map is rebuilt on every role selection, and the Global entry with reference "*" is
        // always present.
        _scopeDisplayNames.Clear();
        _scopeDisplayNames["Global:*"]="Gesamte FireDB-Installation";
        // One lookup runs per distinct non-Global scope type; a failing lookup is ignored, so
        // those references have no display name while the other types still load.
        foreach(var type in _roleGrants.Select(x=>x.ScopeType).Where(x=>x!="Global").Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                foreach(var option in await _service.GetRoleAssignmentScopesAsync(type))
                    _scopeDisplayNames[type+":"+option.ScopeReference]=option.DisplayName;
            }
            catch{}
        }
    }

    /// <summary>
    /// Every text change reruns the target list refresh.
    /// </summary>
    private void PermissionSearch_TextChanged(object sender, TextChangedEventArgs e) => RefreshPermissionTargets();
}
