namespace FireDB.Shared.Navigation;

/// <summary>
/// Fachliches Ergebnis der Navigation ohne technische Exceptions an der UI-Grenze.
/// </summary>
public enum ResourceNavigationStatus
{
    /// <summary>
    /// Opened and Activated are the success results; every other member begins with "Rejected".
    /// </summary>
    Opened,
    Activated,
    RejectedUnauthenticated,
    RejectedMissingCapability,
    RejectedUnknownModule,
    RejectedUnknownResource,
    RejectedInvalidResourceId,
    RejectedStaleSession
}
