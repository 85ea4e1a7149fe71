/*
 * Two view models drive the inventory asset screens: one shows and changes a single existing
 * asset, the other gathers the options needed to create one. The detail model's LoadAsync must run
 * first, because every other member returns false, does nothing or throws while Asset is null.
 * LoadAsync fetches the asset, creation context, location and category trees, the first timeline
 * page and metadata concurrently, then derives the Can* flags from the context's permissions
 * combined with the asset's status. Each change goes through the facade and then reloads the
 * asset, so later calls send a fresh RowVersion. Success is judged by Error being null after
 * RunAsync.
 */
using FireDB.Client.Inventory.Repositories;
using FireDB.Shared.DTOs.Inventory;

namespace FireDB.Client.Inventory.ViewModels;

public sealed class AssetDetailViewModel : InventoryViewModelBase
{
    private readonly IInventoryClientFacade _facade;
    /// <summary>
    /// Used both as the size of the first timeline page fetched in LoadAsync and as the step for
    /// previous/next paging.
    /// </summary>
    private const int TimelinePageSize = 25;
    private InventoryAssetDetailDto? _asset;
    private InventoryAssetMetadataDto? _metadata;
    private InventoryTimelinePageDto? _timeline;
    /// <summary>
    /// "All" here means no type filter; it is never sent to the server and is translated to null
    /// when the timeline is requested.
    /// </summary>
    private string _timelineFilter;
    /// <summary>
    /// Zero-based index of the first timeline item on the current page; kept separately because
    /// Timeline only carries its items and Total.
    /// </summary>
    private int _timelineOffset;
    /// <summary>
    /// Condition and Note hold the editable draft, compared against the saved Asset values to
    /// compute HasChanges.
    /// </summary>
    private string? _condition;
    private string? _note;
    private bool _isEditing;
    private bool _canEdit;
    private bool _canManageOwnership;
    private bool _canManageOrganization;
    private bool _canManageLocation;
    private bool _canRetire;
    private IReadOnlyList<InventoryLocationTreeNodeDto> _locations = Array.Empty<InventoryLocationTreeNodeDto>();
    private IReadOnlyList<InventoryCategoryTreeNodeDto> _categories = Array.Empty<InventoryCategoryTreeNodeDto>();
    /// <summary>
    /// Supplies the permission flags read by ApplyCapabilities and the Owners and Stations option
    /// lists; it stays null until LoadAsync completes.
    /// </summary>
    private InventoryAssetCreationContextDto? _context;

    public AssetDetailViewModel(IInventoryClientFacade facade)
    {
        _facade = facade;
        _timelineFilter = "All";
    }

    public InventoryAssetDetailDto? Asset { get => _asset; private set => Set(ref _asset, value); }
    public InventoryAssetMetadataDto? Metadata { get => _metadata; private set => Set(ref _metadata, value); }
    public InventoryTimelinePageDto? Timeline { get => _timeline; private set => Set(ref _timeline, value); }
    public string TimelineFilter { get => _timelineFilter; private set => Set(ref _timelineFilter, value); }
    public bool CanLoadPreviousTimeline => _timelineOffset > 0;
    /// <summary>
    /// For example, offset 25 with 25 items and Total 60 gives 50 &lt; 60, so a next page exists;
    /// with Total 50 it does not.
    /// </summary>
    public bool CanLoadNextTimeline => Timeline is not null && _timelineOffset + Timeline.Items.Count < Timeline.Total;
    /// <summary>
    /// HasChanges is announced only when Set reports that the draft actually changed.
    /// </summary>
    public string? Condition { get => _condition; set { if (Set(ref _condition, value)) OnPropertyChanged(nameof(HasChanges)); } }
    public string? Note { get => _note; set { if (Set(ref _note, value)) OnPropertyChanged(nameof(HasChanges)); } }
    public bool IsEditing { get => _isEditing; private set => Set(ref _isEditing, value); }
    public bool CanEdit { get => _canEdit; private set => Set(ref _canEdit, value); }
    public bool CanManageOwnership { get => _canManageOwnership; private set => Set(ref _canManageOwnership, value); }
    public bool CanManageOrganization { get => _canManageOrganization; private set => Set(ref _canManageOrganization, value); }
    public bool CanManageLocation { get => _canManageLocation; private set => Set(ref _canManageLocation, value); }
    public bool CanRetire { get => _canRetire; private set => Set(ref _canRetire, value); }
    public IReadOnlyList<InventoryLocationTreeNodeDto> Locations { get => _locations; private set => Set(ref _locations, value); }
    public IReadOnlyList<InventoryCategoryTreeNodeDto> Categories { get => _categories; private set => Set(ref _categories, value); }
    public IReadOnlyList<InventoryOwnerOptionDto> Owners => _context?.Owners ?? Array.Empty<InventoryOwnerOptionDto>();
    public IReadOnlyList<InventoryStationOptionDto> Stations => _context?.Stations ?? Array.Empty<InventoryStationOptionDto>();
    /// <summary>
    /// Both sides are normalized, so a blank draft equals a null saved value and " worn " equals
    /// "worn"; whitespace-only edits never count as changes.
    /// </summary>
    public bool HasChanges => Asset is not null && (Normalize(Condition) != Normalize(Asset.Condition) || Normalize(Note) != Normalize(Asset.Note));

    /// <summary>
    /// All six requests are started before the single await so they run concurrently; reading
    /// .Result afterwards does not block because WhenAll has finished.
    /// </summary>
    public Task LoadAsync(Guid id, CancellationToken ct = default) => RunAsync(async () =>
    {
        var assetTask = _facade.Assets.GetByIdAsync(id, ct);
        var contextTask = _facade.Assets.GetCreationContextAsync(ct);
        var locationTask = _facade.Locations.GetTreeAsync(ct);
        var categoryTask = _facade.Articles.GetCategoryTreeAsync(ct);
        var timelineTask = _facade.Assets.GetTimelineAsync(id, null, 0, TimelinePageSize, ct);
        var metadataTask = _facade.Assets.GetMetadataAsync(id, ct);
        await Task.WhenAll(assetTask, contextTask, locationTask, categoryTask, timelineTask, metadataTask).ConfigureAwait(false);
        Asset = assetTask.Result;
        _context = contextTask.Result;
        Locations = locationTask.Result;
        Categories = categoryTask.Result;
        // Must follow the assignments of Asset and _context, since both feed the capability flags.
        ApplyCapabilities();
        Metadata = metadataTask.Result;
        _timelineOffset = 0;
        TimelineFilter = "All";
        Timeline = timelineTask.Result;
        // These computed properties have no setters, so their change must be raised by hand after
        // the offset and Timeline change.
        OnPropertyChanged(nameof(CanLoadPreviousTimeline));
        OnPropertyChanged(nameof(CanLoadNextTimeline));
        ResetDraft();
        IsEditing = false;
    });


    public async Task<bool> SaveMetadataAsync(InventoryMetadataSectionDto section, IReadOnlyDictionary<string, object?> data, CancellationToken ct = default)
    {
        // Four permission gates apply: the asset-level CanEdit, the metadata's own CanEdit (a null
        // Metadata counts as false), the section's Editable flag, and no other operation in
        // progress.
        if (Asset is null || !CanEdit || Metadata?.CanEdit != true || !section.Editable || IsBusy) return false;
        await RunAsync(async () =>
        {
            await _facade.Assets.SaveMetadataAsync(Asset.AssetId, section, data, ct).ConfigureAwait(false);
            // Metadata is reloaded instead of patched locally, so the view shows what the server
            // stored.
            Metadata = await _facade.Assets.GetMetadataAsync(Asset.AssetId, ct).ConfigureAwait(false);
        });
        return Error is null;
    }
    /// <summary>
    /// A null or blank type keeps the current filter, and a null offset keeps the current page, so
    /// callers can change one without the other.
    /// </summary>
    public Task LoadTimelineAsync(string? type = null, int? offset = null, CancellationToken ct = default)
    {
        return RunAsync(async () =>
        {
            // Thrown inside the RunAsync delegate rather than returned as false like the other
            // guards.
            if (Asset is null) throw new InvalidOperationException("No asset selected.");
            TimelineFilter = string.IsNullOrWhiteSpace(type) ? TimelineFilter : type;
            // Negative offsets are clamped to 0; no upper bound is applied here.
            _timelineOffset = Math.Max(0, offset ?? _timelineOffset);
            Timeline = await _facade.Assets.GetTimelineAsync(
                Asset.AssetId,
                TimelineFilter == "All" ? null : TimelineFilter,
                _timelineOffset,
                TimelinePageSize,
                ct).ConfigureAwait(false);
            OnPropertyChanged(nameof(CanLoadPreviousTimeline));
            OnPropertyChanged(nameof(CanLoadNextTimeline));
        });
    }

    /// <summary>
    /// For example, from offset 10 this requests Max(0, -15) = 0, landing on the first page rather
    /// than a negative index.
    /// </summary>
    public Task LoadPreviousTimelineAsync(CancellationToken ct = default)
        => LoadTimelineAsync(offset: Math.Max(0, _timelineOffset - TimelinePageSize), ct: ct);

    /// <summary>
    /// Does not check CanLoadNextTimeline; callers are expected to consult it first.
    /// </summary>
    public Task LoadNextTimelineAsync(CancellationToken ct = default)
        => LoadTimelineAsync(offset: _timelineOffset + TimelinePageSize, ct: ct);

    /// <summary>
    /// Starting an edit discards any leftover draft so editing begins from the saved values.
    /// </summary>
    public void BeginEdit()
    {
        if (!CanEdit || Asset is null) return;
        ResetDraft();
        IsEditing = true;
    }

    public void CancelEdit()
    {
        ResetDraft();
        IsEditing = false;
    }

    /// <summary>
    /// Requires an edit in progress and a real difference after normalization; otherwise it returns
    /// false without calling the server.
    /// </summary>
    public async Task<bool> SaveAsync(CancellationToken ct = default)
    {
        if (Asset is null || !IsEditing || !HasChanges) return false;
        var id = Asset.AssetId;
        await RunAsync(async () =>
        {
            // Sends the RowVersion of the asset as loaded, together with normalized values, so
            // blank fields are sent as null.
            await _facade.Assets.UpdateAsync(id,
                new InventoryAssetUpdateDto(Asset.RowVersion, Normalize(Condition), Normalize(Note)),
                ct).ConfigureAwait(false);
            Asset = await _facade.Assets.GetByIdAsync(id, ct).ConfigureAwait(false);
            ResetDraft();
            IsEditing = false;
        });
        // Also requires IsEditing to be false, which only happens once the reload and reset inside
        // RunAsync have run.
        return Error is null && !IsEditing;
    }

    public async Task<bool> TransferOwnershipAsync(Guid ownerId, string reason, CancellationToken ct = default)
    {
        // Choosing the current owner is rejected locally, before any request is made.
        if (Asset is null || IsBusy || !CanManageOwnership || ownerId == Asset.OwnerEntityId) return false;
        var id = Asset.AssetId;
        await RunAsync(async () =>
        {
            await _facade.Assets.TransferOwnershipAsync(id,
                new InventoryOwnershipTransferDto(ownerId, Asset.RowVersion, Normalize(reason)), ct).ConfigureAwait(false);
            Asset = await _facade.Assets.GetByIdAsync(id, ct).ConfigureAwait(false);
            // Resets the draft to the reloaded values, which discards any unsaved Condition or
            // Note edits.
            ResetDraft();
        });
        return Error is null;
    }

    public async Task<bool> AssignOrganizationAsync(int? stationId, string reason, CancellationToken ct = default)
    {
        // stationId may be null; it is compared with the current OrtswehrId, so sending null when
        // the current id is already null is rejected as no change.
        if (Asset is null || IsBusy || !CanManageOrganization || stationId == Asset.OrtswehrId) return false;
        var id = Asset.AssetId;
        await RunAsync(async () =>
        {
            await _facade.Assets.AssignOrganizationAsync(id,
                new InventoryOrganizationAssignmentDto(stationId, Asset.RowVersion, Normalize(reason)), ct).ConfigureAwait(false);
            Asset = await _facade.Assets.GetByIdAsync(id, ct).ConfigureAwait(false);
            ResetDraft();
        });
        return Error is null;
    }

    public async Task<bool> ChangeLocationAsync(Guid locationId, string? reason, CancellationToken ct = default)
    {
        // Also reloads the location tree after the move, alongside the asset.
        if (Asset is null || IsBusy || !CanManageLocation || locationId == Asset.LocationId) return false;
        var id = Asset.AssetId;
        await RunAsync(async () =>
        {
            await _facade.Assets.ChangeLocationAsync(id,
                new InventoryAssetLocationChangeDto(locationId, Asset.RowVersion, Normalize(reason)), ct).ConfigureAwait(false);
            Asset = await _facade.Assets.GetByIdAsync(id, ct).ConfigureAwait(false);
            Locations = await _facade.Locations.GetTreeAsync(ct).ConfigureAwait(false);
            ResetDraft();
        });
        return Error is null;
    }

    public async Task<bool> RetireAsync(string reason, CancellationToken ct = default)
    {
        // Unlike the other changes, a non-blank reason is required, and it is trimmed rather than
        // normalized to null.
        if (Asset is null || IsBusy || !CanRetire || string.IsNullOrWhiteSpace(reason)) return false;
        var id = Asset.AssetId;
        await RunAsync(async () =>
        {
            await _facade.Assets.RetireAsync(id,
                new InventoryAssetRetirementDto(Asset.RowVersion, reason.Trim()), ct).ConfigureAwait(false);
            Asset = await _facade.Assets.GetByIdAsync(id, ct).ConfigureAwait(false);
            // Retiring moves the asset into a terminal status, so the capability flags are
            // recomputed; this is the only mutation besides LoadAsync that does so.
            ApplyCapabilities();
            ResetDraft();
            IsEditing = false;
        });
        // True only when the reloaded asset actually reports "Retired", not merely when the call
        // raised no error.
        return Error is null && Asset?.Status == "Retired";
    }

    public async Task<bool> AddIdentifierAsync(InventoryIdentifierCreateDto identifier, CancellationToken ct = default)
    {
        // Namespace and Value must both be non-blank before anything is sent.
        if (Asset is null || IsBusy || !CanEdit || string.IsNullOrWhiteSpace(identifier.Namespace) || string.IsNullOrWhiteSpace(identifier.Value)) return false;
        var id = Asset.AssetId;
        await RunAsync(async () =>
        {
            await _facade.Assets.AddIdentifierAsync(id, identifier, ct).ConfigureAwait(false);
            Asset = await _facade.Assets.GetByIdAsync(id, ct).ConfigureAwait(false);
        });
        return Error is null;
    }

    public async Task<bool> ReplaceIdentifierAsync(Guid identifierId, InventoryIdentifierReplaceDto replacement, CancellationToken ct = default)
    {
        if (Asset is null || IsBusy || !CanEdit || identifierId == Guid.Empty || string.IsNullOrWhiteSpace(replacement.Namespace) || string.IsNullOrWhiteSpace(replacement.Value)) return false;
        var id = Asset.AssetId;
        await RunAsync(async () =>
        {
            // Replace and remove address the identifier by its own id; the asset id is only used
            // for the reload that follows.
            await _facade.Assets.ReplaceIdentifierAsync(identifierId, replacement, ct).ConfigureAwait(false);
            Asset = await _facade.Assets.GetByIdAsync(id, ct).ConfigureAwait(false);
        });
        return Error is null;
    }

    public async Task<bool> RemoveIdentifierAsync(Guid identifierId, CancellationToken ct = default)
    {
        if (Asset is null || IsBusy || !CanEdit || identifierId == Guid.Empty) return false;
        var id = Asset.AssetId;
        await RunAsync(async () =>
        {
            await _facade.Assets.RemoveIdentifierAsync(identifierId, ct).ConfigureAwait(false);
            Asset = await _facade.Assets.GetByIdAsync(id, ct).ConfigureAwait(false);
        });
        return Error is null;
    }
    /// <summary>
    /// Copies the saved values back into the draft; HasChanges is raised explicitly because Set
    /// stays silent when a value is unchanged.
    /// </summary>
    private void ResetDraft()
    {
        Condition = Asset?.Condition;
        Note = Asset?.Note;
        OnPropertyChanged(nameof(HasChanges));
    }

    /// <summary>
    /// A null Asset or null context makes every flag false; a terminal status overrides any
    /// permission the context grants.
    /// </summary>
    private void ApplyCapabilities()
    {
        var terminal = Asset is null || IsTerminal(Asset.Status);
        CanEdit = !terminal && _context?.CanEdit == true;
        CanManageOwnership = !terminal && _context?.CanManageOwnership == true;
        CanManageOrganization = !terminal && _context?.CanManageOrganization == true;
        CanManageLocation = !terminal && _context?.CanManageLocation == true;
        CanRetire = !terminal && _context?.CanRetire == true;
    }

    /// <summary>
    /// Statuses are matched exactly and case-sensitively; any other value, including null, counts
    /// as non-terminal.
    /// </summary>
    private static bool IsTerminal(string? status)
        => status is "Retired" or "Sold" or "Lost" or "Transferred" or "Disposed" or "Returned" or "Destroyed";
    /// <summary>
    /// Turns null, empty or whitespace-only input into null and trims everything else, for example
    /// " a " to "a".
    /// </summary>
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

public sealed class AssetCreateViewModel : InventoryViewModelBase
{
    private readonly IInventoryClientFacade _facade;
    private InventoryPageDto<InventoryArticleSummaryDto>? _articles;
    private InventoryAssetCreationContextDto? _context;
    private IReadOnlyList<InventoryLocationTreeNodeDto> _locations = Array.Empty<InventoryLocationTreeNodeDto>();
    private InventoryAssetCreateResultDto? _result;

    public AssetCreateViewModel(IInventoryClientFacade facade) => _facade = facade;

    public InventoryPageDto<InventoryArticleSummaryDto>? Articles { get => _articles; private set => Set(ref _articles, value); }
    public InventoryAssetCreationContextDto? Context { get => _context; private set => Set(ref _context, value); }
    public IReadOnlyList<InventoryLocationTreeNodeDto> Locations { get => _locations; private set => Set(ref _locations, value); }
    public InventoryAssetCreateResultDto? Result { get => _result; private set => Set(ref _result, value); }

    public Task LoadAsync(string? search = null, Guid? categoryId = null, CancellationToken ct = default) =>
        RunAsync(async () =>
        {
            // The article query passes the search text and category along with fixed values for
            // type, sorting and paging, so only the first batch of matching articles is loaded.
            var articles = _facade.Articles.GetAsync(new InventoryArticleQuery(search, categoryId, "IndividualAsset", false, "name", "asc", 0, 100), ct);
            var context = _facade.Assets.GetCreationContextAsync(ct);
            var locations = _facade.Locations.GetTreeAsync(ct);
            await Task.WhenAll(articles, context, locations).ConfigureAwait(false);
            Articles = articles.Result; Context = context.Result; Locations = locations.Result;
        });

    public async Task<InventoryAssetCreateResultDto?> CreateAsync(InventoryAssetCreateDto request, CancellationToken ct = default)
    {
        // An empty ArticleId or OwnerEntityId returns null at once, without a request and without
        // touching Result or Error.
        if (request.ArticleId == Guid.Empty || request.OwnerEntityId == Guid.Empty) return null;
        // Result keeps the last successful outcome, so a failed later create returns null rather
        // than the previous result.
        await RunAsync(async () => Result = await _facade.Assets.CreateAsync(request, ct).ConfigureAwait(false));
        return Error is null ? Result : null;
    }
}
