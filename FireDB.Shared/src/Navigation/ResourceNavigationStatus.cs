namespace FireDB.Shared.Navigation;

/// <summary>
/// Fachliches Ergebnis der Navigation ohne technische Exceptions an der UI-Grenze.
/// </summary>
public enum ResourceNavigationStatus
{
    /// <summary>
    /// Opened, Activated, Navigated, Focused and Noop report success; the rest report why nothing was opened.
    /// </summary>
    Opened,
    Activated,
    RejectedUnauthenticated,
    RejectedMissingCapability,
    RejectedUnknownModule,
    RejectedUnknownResource,
    RejectedInvalidResourceId,
    RejectedStaleSession,
    Navigated,
    Focused,
    Noop,
    NoChange,
    InvalidIdentifier,
    UnsupportedResourceType,
    DeniedAccess,
    DeniedUnauthenticated
}
