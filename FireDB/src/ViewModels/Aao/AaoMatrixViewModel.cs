/*
 * Backs a screen that lists AAOs, picks one of their versions and shows its rule matrix, either as
 * the stored plan or as resolved at a point in time. LoadAsync fills the AAO list and catalogs and
 * restores the selection. LoadVersionsAsync then picks a version and sets Mode, and Mode decides
 * whether LoadPlanMatrixAsync or ResolveAsync fills MatrixRows. The filter properties re-split
 * MatrixRows into StandardRows and SpecialRows on each change. Most other methods forward to the
 * API with the selected AAO's id, so an AAO must be selected before they are called.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using FireDB.Client.Api;
using FireDB.Shared.DTOs.Aao;
namespace FireDB.ViewModels.Aao;

/// <summary>
/// Bindable state for the matrix screen; every notifying property goes through Set, so
/// notifications fire only on a real change.
/// </summary>
public sealed class AaoMatrixViewModel : INotifyPropertyChanged
{
    private readonly AaoApiClient api;
    private AaoViewMode mode;
    private readonly FireDB.Client.Api.FahrzeugApiClient vehicleApi;
    /// <summary>
    /// Set when the view model is constructed; only Historical mode reads it.
    /// </summary>
    private DateTimeOffset historicalTimestamp = DateTimeOffset.Now;
    /// <summary>
    /// Each filter default equals the first entry of its filter list, and RefreshSections treats
    /// these values as "no filter".
    /// </summary>
    private string statusText = "AAO auswählen"; private string quickSearch = ""; private string categoryFilter = "Alle Kategorien"; private string scopeFilter = "Alle"; private string displayFilter = "Alle Regeln";
    private AaoSummaryDto? selectedAao; private AaoCatalogItemDto? selectedDamageType; private AaoCatalogItemDto? selectedTimeProfile; private AaoCatalogItemDto? selectedScope; private AaoCatalogItemDto? selectedLocation;
    /// <summary>
    /// Lets only the first LoadAsync auto-select an active AAO; later reloads keep or clear the
    /// existing selection instead.
    /// </summary>
    private bool hasLoaded;
    /// <summary>
    /// Raises no change notification, so code that changes it must notify SelectedAaoStatus itself,
    /// as LoadVersionsAsync does.
    /// </summary>
    public AaoVersionDto? SelectedVersion { get; set; }
    /// <summary>
    /// The id, name and status texts derive from this value, so they are notified together, and
    /// only when the selection really changes.
    /// </summary>
    public AaoSummaryDto? SelectedAao { get => selectedAao; set { if (Set(ref selectedAao, value)) { OnPropertyChanged(nameof(SelectedAaoId)); OnPropertyChanged(nameof(SelectedAaoText)); OnPropertyChanged(nameof(SelectedAaoStatus)); } } }
    public Guid? SelectedAaoId => SelectedAao?.AaoId;
    public string SelectedAaoText => SelectedAao?.Name ?? "Keine AAO ausgewählt";
    /// <summary>
    /// Prefers the chosen version, e.g. "Active · Version 4"; without one it falls back to the
    /// AAO's ContextStatus, then to a dash.
    /// </summary>
    public string SelectedAaoStatus => SelectedVersion is null ? SelectedAao?.ContextStatus ?? "–" : $"{SelectedVersion.Status} · Version {SelectedVersion.VersionNumber}";
    public AaoCatalogItemDto? SelectedDamageType { get => selectedDamageType; set => Set(ref selectedDamageType, value); }
    public AaoCatalogItemDto? SelectedTimeProfile { get => selectedTimeProfile; set => Set(ref selectedTimeProfile, value); }
    public AaoCatalogItemDto? SelectedScope { get => selectedScope; set => Set(ref selectedScope, value); }
    public AaoCatalogItemDto? SelectedLocation { get => selectedLocation; set => Set(ref selectedLocation, value); }
    public DateTimeOffset HistoricalTimestamp { get => historicalTimestamp; set => Set(ref historicalTimestamp, value); }
    /// <summary>
    /// Availability is hidden in Plan mode, so a mode change also notifies IsAvailabilityVisible.
    /// </summary>
    public AaoViewMode Mode { get => mode; set { if (Set(ref mode, value)) OnPropertyChanged(nameof(IsAvailabilityVisible)); } }
    public bool IsAvailabilityVisible => Mode != AaoViewMode.Plan;
    public string StatusText { get => statusText; private set => Set(ref statusText, value); }
    /// <summary>
    /// Null becomes the default value, and rows are re-filtered only when the value actually
    /// changed.
    /// </summary>
    public string QuickSearch { get => quickSearch; set { if (Set(ref quickSearch, value ?? "")) RefreshSections(); } }
    public string CategoryFilter { get => categoryFilter; set { if (Set(ref categoryFilter, value ?? "Alle Kategorien")) RefreshSections(); } }
    public string ScopeFilter { get => scopeFilter; set { if (Set(ref scopeFilter, value ?? "Alle")) RefreshSections(); } }
    public string DisplayFilter { get => displayFilter; set { if (Set(ref displayFilter, value ?? "Alle Regeln")) RefreshSections(); } }
    /// <summary>
    /// Filled only by ResolveAsync outside Plan mode and cleared by SelectAaoAsync, so in Plan mode
    /// it can still hold an earlier resolution.
    /// </summary>
    public AaoResolutionDto? LastResolution { get; private set; }
    public bool CanManage { get; }
    public bool CanPublish { get; }
    public bool CanManageCatalogs { get; }
    public bool CanManageLocations { get; }
    public bool CanManageOverrides { get; }
    public ObservableCollection<AaoSummaryDto> Aaos { get; } = new();
    public ObservableCollection<AaoCatalogItemDto> DamageTypes { get; } = new();
    public ObservableCollection<AaoCatalogItemDto> TimeProfiles { get; } = new();
    public ObservableCollection<AaoCatalogItemDto> Strengths { get; } = new();
    public ObservableCollection<AaoCatalogItemDto> QualificationProfiles { get; } = new();
    public ObservableCollection<AaoCatalogItemDto> Locations { get; } = new();
    public ObservableCollection<AaoCatalogItemDto> Scopes { get; } = new();
    public ObservableCollection<AaoPositionPresentation> Positions { get; } = new();
    public ObservableCollection<AaoMatrixRowPresentation> MatrixRows { get; } = new();
    public ObservableCollection<AaoMatrixRowPresentation> StandardRows { get; } = new();
    public ObservableCollection<AaoMatrixRowPresentation> SpecialRows { get; } = new();
    public ObservableCollection<AaoVersionDto> Versions { get; } = new();
    /// <summary>
    /// The order here matches the ranks in Category, which RefreshSections uses for sorting.
    /// </summary>
    public IReadOnlyList<string> CategoryFilters { get; } = new[] { "Alle Kategorien", "Brandbekämpfung", "Technische Hilfe", "Rettungsdienst", "Gefahrgut", "Amtshilfe", "Wasserrettung", "Höhenrettung" };
    public IReadOnlyList<string> ScopeFilters { get; } = new[] { "Alle", "Standard", "Besondere Orte / Gebäude", "Organization", "Area", "Infrastructure" };
    public IReadOnlyList<string> DisplayFilters { get; } = new[] { "Alle Regeln", "Nur aktive", "Nur Sonderregeln", "Nur aktuelle Abweichungen" };
    /// <summary>
    /// Permissions are checked once here; without a canAccess delegate every Can* flag is true.
    /// </summary>
    public AaoMatrixViewModel(AaoApiClient api, FireDB.Client.Api.FahrzeugApiClient vehicleApi, Func<string, bool>? canAccess = null)
    {
        this.api = api; this.vehicleApi = vehicleApi;
        canAccess ??= _ => true;
        CanManage = canAccess("firedb.aao.manage");
        CanPublish = canAccess("firedb.aao.publish");
        CanManageCatalogs = canAccess("firedb.aao.catalog.manage");
        CanManageLocations = canAccess("firedb.aao.location.manage");
        CanManageOverrides = canAccess("firedb.aao.override.manage");
    }
    public Task<IReadOnlyList<AaoEntityDto>> GetEntitiesAsync(string resource) => api.GetEntitiesAsync(resource);
    public Task<AaoEntityDto> GetEntityAsync(string resource, Guid id) => api.GetEntityAsync(resource, id);
    public Task<AaoEntityDto> CreateEntityAsync(string resource, object value) => api.CreateEntityAsync(resource, value);
    public Task<AaoEntityDto> UpdateEntityAsync(string resource, Guid id, object value) => api.UpdateEntityAsync(resource, id, value);
    public Task<AaoEntityDto> DeactivateEntityAsync(string resource, Guid id) => api.DeactivateEntityAsync(resource, id);
    public Task<AaoCreateResultDto> CreateAaoAsync(object value) => api.CreateAaoAsync(value);
    public Task<AaoSummaryDto> DeactivateAaoAsync(Guid aaoId) => api.DeactivateAaoAsync(aaoId);
    /// <summary>
    /// Methods that read SelectedAao! throw if no AAO is selected; callers must check SelectedAaoId
    /// first.
    /// </summary>
    public Task DiscardDraftAsync(Guid versionId) => api.DiscardDraftAsync(SelectedAao!.AaoId, versionId);
    public Task<AaoVersionDto> CloneVersionAsync(AaoDraftVersionCreateDto value) => api.CloneVersionAsync(value.AaoId, value);
    public Task<AaoValidationDto> ValidateVersionAsync(Guid versionId) => api.ValidateVersionAsync(SelectedAao!.AaoId, versionId);
    public Task<AaoPublishResultDto> PublishVersionAsync(Guid versionId) => api.PublishVersionAsync(SelectedAao!.AaoId, versionId);
    public Task<AaoVersionDto> UpdateDraftMetadataAsync(Guid versionId, object value) => api.UpdateDraftMetadataAsync(SelectedAao!.AaoId, versionId, value);
    public Task<AaoDiffDto> GetDiffAsync(Guid from, Guid to) => api.GetDiffAsync(SelectedAao!.AaoId, from, to);
    public Task<AaoOperationalPreviewDto> PreviewOperationalPlanAsync(AaoOperationalPlanDto value) => api.PreviewOperationalPlanAsync(value);
    public Task<AaoOperationalCommitDto> CommitOperationalPlanAsync(AaoOperationalPlanDto value) => api.CommitOperationalPlanAsync(value);
    public Task<IReadOnlyList<AaoEntityDto>> GetOverridesAsync() => api.GetOverridesAsync(SelectedAao!.AaoId);
    public Task<AaoEntityDto> GetOverrideAsync(Guid id) => api.GetOverrideAsync(id);
    /// <summary>
    /// Needs both a selected AAO and damage type, and previews at the current time.
    /// </summary>
    public Task<AaoOperationalPreviewDto> PreviewOverrideAsync(Guid id) => api.PreviewOverrideAsync(id, new(SelectedAao!.AaoId, SelectedDamageType!.Id, DateTimeOffset.Now));
    public Task<AaoEntityDto> CloneOverrideAsync(Guid id, DateTimeOffset at) => api.CloneOverrideAsync(id, at);
    public Task<AaoEntityDto> CancelOverrideAsync(Guid id, string? reason) => api.CancelOverrideAsync(id, reason);
    public Task<IReadOnlyList<QuavivelCatalogItemDto>> GetQuavivelQualificationsAsync() => api.GetQuavivelQualificationsAsync();
    public Task<IReadOnlyList<QuavivelCatalogItemDto>> GetQuavivelFunctionsAsync() => api.GetQuavivelFunctionsAsync();
    public Task<IReadOnlyList<AaoOrganizationLookupDto>> GetOrganizationsAsync() => api.GetOrganizationsAsync();
    public Task<IReadOnlyList<AaoBuildingPlanLookupDto>> GetBuildingPlansAsync() => api.GetBuildingPlansAsync();
    public Task<AaoEntityDto> CreateRequirementAsync(Guid profileId, object value) => api.CreateRequirementAsync(profileId, value);
    public Task<AaoEntityDto> UpdateRequirementAsync(Guid profileId, Guid requirementId, object value) => api.UpdateRequirementAsync(profileId, requirementId, value);
    public Task DeleteRequirementAsync(Guid profileId, Guid requirementId) => api.DeleteRequirementAsync(profileId, requirementId);
    public Task<AaoEntityDto> CreateRuleAsync(Guid versionId, object value) => api.CreateRuleAsync(SelectedAao!.AaoId, versionId, value);
    public Task<AaoEntityDto> UpdateRuleAsync(Guid versionId, Guid ruleId, object value) => api.UpdateRuleAsync(SelectedAao!.AaoId, versionId, ruleId, value);
    public Task DeleteRuleAsync(Guid versionId, Guid ruleId) => api.DeleteRuleAsync(SelectedAao!.AaoId, versionId, ruleId);
    public Task<AaoEntityDto> CreatePositionAsync(Guid versionId, Guid ruleId, object value) => api.CreatePositionAsync(SelectedAao!.AaoId, versionId, ruleId, value);
    public Task<AaoEntityDto> UpdatePositionAsync(Guid versionId, Guid ruleId, Guid positionId, object value) => api.UpdatePositionAsync(SelectedAao!.AaoId, versionId, ruleId, positionId, value);
    public Task DeletePositionAsync(Guid versionId, Guid ruleId, Guid positionId) => api.DeletePositionAsync(SelectedAao!.AaoId, versionId, ruleId, positionId);
    public Task<IReadOnlyList<AaoEntityDto>> ReorderPositionsAsync(Guid versionId, Guid ruleId, IReadOnlyList<Guid> ids) => api.ReorderPositionsAsync(SelectedAao!.AaoId, versionId, ruleId, ids);
    public Task<IReadOnlyList<AaoEntityDto>> GetValidTargetsAsync(Guid versionId, Guid ruleId) => api.GetValidTargetsAsync(SelectedAao!.AaoId, versionId, ruleId);
    /// <summary>
    /// The selected id is captured before the lists are refilled, because refilling Aaos replaces
    /// the instances the selection refers to.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        var id = SelectedAaoId;
        var aaos = await api.GetAaosAsync(ct);
        var catalogs = await api.GetCatalogsAsync(ct);
        Fill(Aaos, aaos); Fill(DamageTypes, catalogs.DamageTypes); Fill(TimeProfiles, catalogs.TimeProfiles); Fill(Strengths, catalogs.Strengths);
        Fill(QualificationProfiles, catalogs.QualificationProfiles); Fill(Locations, catalogs.Locations); Fill(Scopes, catalogs.Scopes);
        // A remembered id is looked up again and becomes null if that AAO is gone; with no id,
        // only the first load picks the first active AAO.
        SelectedAao = id.HasValue ? Aaos.FirstOrDefault(x => x.AaoId == id.Value) : !hasLoaded ? Aaos.FirstOrDefault(x => x.IsActive) : null;
        hasLoaded = true;
        // Keeps an existing damage type and defaults to the first catalog entry only when none is
        // set; ResolveAsync needs one.
        SelectedDamageType ??= DamageTypes.FirstOrDefault();
        if (SelectedAao is not null) await LoadVersionsAsync(ct);
        // Runs after the version load, so its text replaces whatever status LoadPlanMatrixAsync or
        // ResolveAsync set.
        StatusText = Aaos.Count == 0 ? "Keine AAO vorhanden" : "Bereit";
    }
    /// <summary>
    /// Does nothing without a selected AAO. Otherwise it picks a version, updates the AAO's status
    /// and loads the matrix for the resulting mode.
    /// </summary>
    public async Task LoadVersionsAsync(CancellationToken ct = default)
    {
        if (SelectedAao is null) return;
        Fill(Versions, await api.GetVersionsAsync(SelectedAao.AaoId, ct));
        // Preference is Draft, then Active, then the first version returned; with no versions
        // SelectedVersion becomes null and no matrix is loaded.
        SelectedVersion = Versions.FirstOrDefault(x => x.Status == "Draft") ?? Versions.FirstOrDefault(x => x.Status == "Active") ?? Versions.FirstOrDefault();
        // The record copy carries the chosen version's status and number. Replacing it at the same
        // index updates the list entry, and reassigning SelectedAao points the selection at the
        // new instance.
        if (SelectedVersion is not null && SelectedAao is not null) { var updated = SelectedAao with { ContextStatus = SelectedVersion.Status, ContextVersionNumber = SelectedVersion.VersionNumber }; var index = Aaos.IndexOf(SelectedAao); if (index >= 0) Aaos[index] = updated; SelectedAao = updated; }
        OnPropertyChanged(nameof(SelectedAaoStatus));
        if (SelectedVersion is not null)
        {
            // Drafts open in Plan mode and any other status in CurrentEffective, which makes
            // ResolveAsync throw if no damage type is selected.
            Mode = SelectedVersion.Status == "Draft" ? AaoViewMode.Plan : AaoViewMode.CurrentEffective;
            if (Mode == AaoViewMode.Plan) await LoadPlanMatrixAsync(ct);
            else await ResolveAsync(ct);
        }
    }

    /// <summary>
    /// Throws if the id is not in the loaded list, so LoadAsync must run first.
    /// </summary>
    public async Task SelectAaoAsync(Guid aaoId, CancellationToken ct = default)
    {
        var selected = Aaos.FirstOrDefault(x => x.AaoId == aaoId)
            ?? throw new InvalidOperationException("Die ausgewählte AAO ist nicht mehr verfügbar.");
        SelectedAao = selected;
        Versions.Clear(); SelectedVersion = null;
        // Rows from the previous AAO are cleared first; if the new AAO has no versions, the matrix
        // stays empty instead of showing stale data.
        MatrixRows.Clear(); StandardRows.Clear(); SpecialRows.Clear(); Positions.Clear(); LastResolution = null;
        await LoadVersionsAsync(ct);
    }

    /// <summary>
    /// Returns silently unless both an AAO and a version are selected.
    /// </summary>
    public async Task LoadPlanMatrixAsync(CancellationToken ct = default)
    {
        if (SelectedAao is null || SelectedVersion is null) return;
        var rows = await api.GetMatrixAsync(SelectedAao.AaoId, SelectedVersion.AaoVersionId, ct);
        var vehicles = await LoadVehicleLookupAsync(ct);
        // Draft rows are flagged and their rule text is prefixed, e.g. a MergeStrategy "X" becomes
        // "ENTWURF · X".
        Fill(MatrixRows, rows.Select(x => AaoMatrixRowPresentation.From(x, vehicles) with { IsDraft = SelectedVersion.Status == "Draft", RuleText = SelectedVersion.Status == "Draft" ? "ENTWURF · " + x.MergeStrategy : x.MergeStrategy }));
        RefreshSections();
        // For draft version 3 with 12 rows this reads "ENTWURF · Version 3 · 12 Matrixzeilen".
        StatusText = $"{(SelectedVersion.Status == "Draft" ? "ENTWURF · " : "")}Version {SelectedVersion.VersionNumber} · {MatrixRows.Count} Matrixzeilen";
    }

    /// <summary>
    /// The AAO and damage type check comes before the mode check, so Plan mode also needs a damage
    /// type.
    /// </summary>
    public async Task<AaoResolutionDto?> ResolveAsync(CancellationToken ct = default)
    {
        if (SelectedAao is null || SelectedDamageType is null) throw new InvalidOperationException("AAO und Schadenart auswählen.");
        if (Mode == AaoViewMode.Plan)
        {
            await LoadPlanMatrixAsync(ct);
            // Plan mode only reloads the plan matrix and returns any earlier resolution, or an
            // empty one stamped with the current time and status "Plan".
            return LastResolution ?? new AaoResolutionDto(DateTimeOffset.Now, DateTimeOffset.Now, SelectedAao.AaoId, SelectedVersion?.AaoVersionId, SelectedVersion?.VersionNumber, null, null, null, [], [], [], [], "Plan");
        }
        // Historical mode resolves at the user-chosen timestamp; operational mode always uses the
        // current time. A chosen place (Ort/Gebäude) resolves for that place.
        var timestamp = Mode == AaoViewMode.Historical ? HistoricalTimestamp : DateTimeOffset.Now;
        // Resolves for the chosen damage type and, if one is selected, the chosen place.
        LastResolution = await api.ResolveAsync(new(SelectedAao.AaoId, SelectedDamageType.Id, timestamp, null, SelectedLocation?.Id), ct);
        var vehicles = await LoadVehicleLookupAsync(ct);
        Positions.Clear();
        foreach (var item in LastResolution.Positions)
        {
            var vehicleId = Mode == AaoViewMode.Plan ? item.PlannedVehicleId : item.EffectiveVehicleId;
            var availability = Mode == AaoViewMode.Plan ? null : item.OperationalAvailability;
            // A missing vehicle id is looked up as Guid.Empty, which the lookup never contains, so
            // vehicle stays null.
            vehicles.TryGetValue(vehicleId ?? Guid.Empty, out var vehicle);
            // Falls back to a shortened id, e.g. "3F2A9C1E" for a GUID starting 3f2a9c1e, or
            // "UNAUFGELÖST" when there is no id.
            var vehicleText = !string.IsNullOrWhiteSpace(vehicle?.Kennung) ? vehicle!.Kennung! : Short(vehicleId);
            // Uses the vehicle's Klarname, or its Fahrzeugart if the Klarname is blank.
            var vehicleName = string.IsNullOrWhiteSpace(vehicle?.Klarname) ? vehicle?.Fahrzeugart : vehicle.Klarname;
            // Produces "Name · Kennung" when a name exists, otherwise only the Kennung or short
            // id.
            var unit = string.IsNullOrWhiteSpace(vehicleName) ? vehicleText : $"{vehicleName} · {vehicleText}";
            // Each requirement shows its display name or, failing that, its type; all requirements
            // are joined with " · ".
            Positions.Add(new() { Source = item, VehicleText = $"Pos. {item.EffectiveOrder} · {unit}", StrengthText = item.Staerke?.DisplayValue ?? "Stärke nicht hinterlegt", QualificationText = string.Join(" · ", item.QualificationRequirements.Select(x => x.DisplayName ?? x.RequirementType)), Availability = VehicleAvailabilityPresentationMapper.Map(availability) });
        }
        // The matrix is resolved at the same timestamp but without damage type or place, so it
        // spans all rows of the AAO.
        var matrix = await api.ResolveMatrixAsync(new(SelectedAao.AaoId, timestamp), ct);
        MatrixRows.Clear(); foreach (var row in matrix) MatrixRows.Add(AaoMatrixRowPresentation.From(row, Mode == AaoViewMode.Historical, vehicles));
        // The version shows a dash when the resolution has no version number.
        RefreshSections(); StatusText = $"{LastResolution.ResolutionStatus} · Version {LastResolution.VersionNumber?.ToString() ?? "–"} · {LastResolution.EffectiveTimestamp:g}";
        return LastResolution;
    }

    /// <summary>
    /// Each non-null selection narrows the rows further; a null selection skips that filter.
    /// </summary>
    public AaoMatrixRowPresentation? FindSelectedPlanRule()
    {
        var rows = MatrixRows.Where(x => SelectedDamageType is null || x.SchadenartId == SelectedDamageType.Id);
        if (SelectedTimeProfile is not null) rows = rows.Where(x => x.ZeitraumId == SelectedTimeProfile.Id);
        if (SelectedScope is not null) rows = rows.Where(x => x.ScopeId == SelectedScope.Id);
        // A place matches only special-scope rows whose scope text contains the place name,
        // ignoring case.
        if (SelectedLocation is not null) rows = rows.Where(x => x.IsSpecialScope && x.ScopeText.Contains(SelectedLocation.Name, StringComparison.CurrentCultureIgnoreCase));
        // Returns the first match in MatrixRows order, not in the sorted section order.
        return rows.FirstOrDefault();
    }

    /// <summary>
    /// Format "N" gives 32 hex digits without dashes; the first 8 are kept in upper case.
    /// </summary>
    private static string Short(Guid? id) => id?.ToString("N")[..8].ToUpperInvariant() ?? "UNAUFGELÖST";

    /// <summary>
    /// Vehicles are fetched again on each call. Ids that fail to parse become Guid.Empty and are
    /// dropped, and ToDictionary throws if two vehicles share an id.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, FireDB.Shared.DTOs.Fahrzeug.FahrzeugSummaryDto>> LoadVehicleLookupAsync(CancellationToken ct) => (await vehicleApi.GetFahrzeugeAsync(ct)).Select(x => { Guid.TryParse(x.FahrzeugId, out var id); return (Id: id, Item: x); }).Where(x => x.Id != Guid.Empty).ToDictionary(x => x.Id, x => x.Item);
    /// <summary>
    /// Refills the existing instance instead of replacing it, so bindings to the collection stay
    /// attached.
    /// </summary>
    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> values) { target.Clear(); foreach (var value in values) target.Add(value); }
    /// <summary>
    /// Builds both visible sections from MatrixRows by applying search, category, scope and display
    /// filters in that order.
    /// </summary>
    private void RefreshSections()
    {
        var rows = MatrixRows.AsEnumerable();
        if (!string.IsNullOrWhiteSpace(QuickSearch)) rows = rows.Where(x => x.SearchText.Contains(QuickSearch, StringComparison.CurrentCultureIgnoreCase));
        if (CategoryFilter != "Alle Kategorien") rows = rows.Where(x => x.CategoryText == CategoryFilter);
        // "Standard" matches ScopeType "Default"; the three English entries match ScopeType by the
        // same text; any other value, including "Alle", keeps all rows.
        rows = ScopeFilter switch { "Standard" => rows.Where(x => x.ScopeType == "Default"), "Besondere Orte / Gebäude" => rows.Where(x => x.IsSpecialScope), "Organization" or "Area" or "Infrastructure" => rows.Where(x => x.ScopeType == ScopeFilter), _ => rows };
        // "Nur aktuelle Abweichungen" applies only outside Plan mode; in Plan mode, and for any
        // value not named here, no rows are removed.
        rows = DisplayFilter switch { "Nur Sonderregeln" => rows.Where(x => x.IsSpecialScope), "Nur aktuelle Abweichungen" when Mode != AaoViewMode.Plan => rows.Where(x => x.Cells.Any(c => !string.IsNullOrWhiteSpace(c.OperationalFlags))), _ => rows };
        // Sorts by category rank, then damage and time text, e.g. a Technische Hilfe row (1) comes
        // before a Gefahrgut row (3), and unknown categories (99) come last.
        var ordered = rows.OrderBy(x => Category(x.CategoryText)).ThenBy(x => x.DamageText, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.TimeText, StringComparer.CurrentCultureIgnoreCase).ToArray();
        Fill(StandardRows, ordered.Where(x => !x.IsSpecialScope));
        Fill(SpecialRows, ordered.Where(x => x.IsSpecialScope));
    }
    /// <summary>
    /// Ranks follow the order of CategoryFilters; unlisted text ranks 99.
    /// </summary>
    internal static int Category(string value) => value switch { "Brandbekämpfung" => 0, "Technische Hilfe" => 1, "Rettungsdienst" => 2, "Gefahrgut" => 3, "Amtshilfe" => 4, "Wasserrettung" => 5, "Höhenrettung" => 6, _ => 99 };

    /// <summary>
    /// Returns true only when the value changed, so callers can raise dependent notifications or
    /// re-filter only then; the caller's property name is filled in automatically.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value; OnPropertyChanged(name); return true;
    }
    /// <summary>
    /// Writes lines like "[View] Method: action message" to the debug output.
    /// </summary>
    public void WriteViewTrace(string view, string method, string action, string? message = null) => System.Diagnostics.Debug.WriteLine($"[{view}] {method}: {action} {message}");
    private void OnPropertyChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
    public event PropertyChangedEventHandler? PropertyChanged;
}
