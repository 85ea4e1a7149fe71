namespace FireDB.Shared.Navigation;

/// <summary>
/// Leitet interne Navigationsanforderungen an das zuständige desktop-seitige Modul weiter.
/// </summary>
public interface IResourceNavigationDispatcher
{
    /// <summary>
    /// Öffnet oder aktiviert die Ressource und liefert ein UI-sicheres Ergebnis.
    /// </summary>
    Task<ResourceNavigationResult> OpenAsync(
        ResourceNavigationRequest request,
        CancellationToken cancellationToken = default);
}
