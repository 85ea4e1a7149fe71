namespace FireDB.Shared.Navigation.Procurement;

/// <summary>
/// Stable navigation targets for the procurement module.
/// </summary>
public static class ProcurementNavigation
{
    /// <summary>
    /// Module key sent in every request built here; it must match the procurement handler's module
    /// after normalization.
    /// </summary>
    public const string Module = "pim";

    /// <summary>Open procurement dashboard.</summary>
    public static ResourceNavigationRequest Dashboard() =>
        new(Module, "procurement-dashboard", null, null);

    /// <summary>Open procurement search with optional free-text query.</summary>
    public static ResourceNavigationRequest Search(string? query = null) =>
        new(Module, "procurement-search", null, query);

    /// <summary>Open detail page for a procurement resource of the given kind.</summary>
    public static ResourceNavigationRequest Detail(string resourceKind, Guid resourceId) =>
        new(Module, $"procurement-{resourceKind}", resourceId.ToString("D"), null);

    /// <summary>Open timeline for a procurement resource of the given kind.</summary>
    public static ResourceNavigationRequest Timeline(string resourceKind, Guid resourceId) =>
        new(Module, $"procurement-{resourceKind}", resourceId.ToString("D"), "timeline");
}
