/*
 * Translates a generic resource navigation request into a PimNavigationRequest and asks the PIM
 * window service to open or activate a window for it. An action, when given, must be one of four
 * contexts compared case-insensitively. The resource type is trimmed and lower-cased, then matched
 * against list types that must carry no ID, single-item types that need a parseable GUID, and
 * procurement-prefixed kinds. Anything unmatched yields UnsupportedResourceType, except a bad ID
 * on article, asset or stock, which yields InvalidIdentifier. The window service's outcome maps
 * one-to-one onto ResourceNavigationStatus.
 */
using FireDB.PIM.Hosting;
using FireDB.Shared.Navigation;

namespace FireDB.PIM.Navigation;

public sealed class PimResourceNavigationHandler(IPimWindowService windowService)
    : IResourceNavigationHandler
{
    public const string ModuleId = "pim";
    /// <summary>
    /// An empty or whitespace action skips this check entirely.
    /// </summary>
    private static readonly HashSet<string> SupportedContexts = new(
        StringComparer.OrdinalIgnoreCase)
    {
        "open",
        "timeline",
        "approve",
        "review"
    };

    public string Module => ModuleId;
    public string? RequiredAccessTarget => FireDB.Shared.Constants.AccessTargets.Inventory;

    public async Task<ResourceNavigationResult> OpenAsync(
        ResourceNavigationRequest request,
        CancellationToken cancellationToken = default)
    {
        // The token is checked once, before any parsing.
        cancellationToken.ThrowIfCancellationRequested();

        if (!string.IsNullOrWhiteSpace(request.Action)
            && !SupportedContexts.Contains(request.Action))
        {
            return new ResourceNavigationResult(ResourceNavigationStatus.UnsupportedResourceType);
        }

        // A null type becomes empty and so matches nothing, ending as UnsupportedResourceType; "
        // Article " becomes "article".
        var type = (request.ResourceType ?? string.Empty).Trim().ToLowerInvariant();
        // A plain list type that carries an ID fails its when guard and falls through to
        // TryProcurement, which rejects it for lacking the procurement- prefix.
        PimNavigationRequest? nav = type switch
        {
            "dashboard" when NoId(request) => new PimNavigationRequest(
                PimNavigationTarget.Dashboard),
            "articles" when NoId(request) => new PimNavigationRequest(
                PimNavigationTarget.Articles),
            "article" => WithRequiredId(request, PimNavigationTarget.Article),
            "assets" when NoId(request) => new PimNavigationRequest(
                PimNavigationTarget.Assets),
            "asset" => WithRequiredId(request, PimNavigationTarget.Asset),
            "stocks" when NoId(request) => new PimNavigationRequest(
                PimNavigationTarget.Stocks),
            "stock" => WithRequiredId(request, PimNavigationTarget.Stock),
            "locations" when NoId(request) => new PimNavigationRequest(
                PimNavigationTarget.Locations),
            "search" when NoId(request) => new PimNavigationRequest(
                PimNavigationTarget.Search),
            "procurement-dashboard" when NoId(request) => new PimNavigationRequest(
                PimNavigationTarget.ProcurementDashboard),
            "procurement-search" when NoId(request) => new PimNavigationRequest(
                PimNavigationTarget.ProcurementSearch),
            _ => TryProcurement(type, request, out var value) ? value : null
        };

        if (nav is null)
        {
            // For example, "asset" with ResourceId "abc" gives InvalidIdentifier, while "assets"
            // with any ID gives UnsupportedResourceType.
            return new ResourceNavigationResult(
                type == "article" || type == "asset" || type == "stock"
                    ? ResourceNavigationStatus.InvalidIdentifier
                    : ResourceNavigationStatus.UnsupportedResourceType);
        }

        var result = await windowService.OpenOrActivateAsync(nav);
        return result switch
        {
            PimWindowOpenResult.Opened => new ResourceNavigationResult(ResourceNavigationStatus.Opened),
            PimWindowOpenResult.Activated => new ResourceNavigationResult(ResourceNavigationStatus.Activated),
            PimWindowOpenResult.DeniedUnauthenticated => new ResourceNavigationResult(
                ResourceNavigationStatus.DeniedUnauthenticated),
            PimWindowOpenResult.DeniedAccess => new ResourceNavigationResult(
                ResourceNavigationStatus.DeniedAccess),
            _ => throw new ArgumentOutOfRangeException(nameof(result))
        };
    }

    /// <summary>
    /// A whitespace ID counts as no ID.
    /// </summary>
    private static bool NoId(ResourceNavigationRequest request) =>
        string.IsNullOrWhiteSpace(request.ResourceId);

    private static PimNavigationRequest? WithRequiredId(
        ResourceNavigationRequest request,
        PimNavigationTarget target) =>
        Guid.TryParse(request.ResourceId, out var id)
            ? new PimNavigationRequest(target, id)
            : null;

    private static bool TryProcurement(
        string resourceType,
        ResourceNavigationRequest request,
        out PimNavigationRequest? navigation)
    {
        navigation = null;
        // An ordinal comparison is enough because the type was already lower-cased.
        if (!resourceType.StartsWith("procurement-", StringComparison.Ordinal)) return false;

        // E.g. "procurement-x" yields kind "x", which must be listed in
        // ProcurementRoutes.ResourceKinds.
        var kind = resourceType["procurement-".Length..];
        if (!FireDB.Client.Procurement.Api.ProcurementRoutes.ResourceKinds.Contains(kind)) return false;

        // No ID opens the kind's list, and a parseable GUID opens its detail with the action. Any
        // other ID leaves navigation null, so the caller reports UnsupportedResourceType rather
        // than InvalidIdentifier.
        if (NoId(request)) navigation = new PimNavigationRequest(PimNavigationTarget.ProcurementList, null, kind);
        else if (Guid.TryParse(request.ResourceId, out var id))
            navigation = new PimNavigationRequest(
                PimNavigationTarget.ProcurementDetail, id, kind, request.Action);

        return navigation is not null;
    }
}
