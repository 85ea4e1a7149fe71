namespace FireDB.Shared.Navigation;

/// <summary>
/// Öffnet genau ein fachliches Ressourcenmodul desktop-seitig.
/// </summary>
public interface IResourceNavigationHandler
{
    /// <summary>
    /// Navigationsmodul, das dieser Handler abdeckt.
    /// </summary>
    string Module { get; }

    /// <summary>
    /// Capability-Ziel für den Zugriff auf das Modul.
    /// </summary>
    string RequiredAccessTarget { get; }

    /// <summary>
    /// Validiert die Ressourcen-ID und öffnet bzw. aktiviert die passende interne Ansicht.
    /// </summary>
    Task<ResourceNavigationResult> OpenAsync(
        ResourceNavigationRequest request,
        CancellationToken cancellationToken = default);
}
