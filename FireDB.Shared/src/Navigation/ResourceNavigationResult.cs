namespace FireDB.Shared.Navigation;

/// <summary>
/// Ergebnis eines Navigationsversuchs.
/// </summary>
public sealed record ResourceNavigationResult(ResourceNavigationStatus Status)
{
    /// <summary><c>true</c>, wenn die Navigation erfolgreich ausgelöst wurde.</summary>
    public bool Succeeded => Status is ResourceNavigationStatus.Opened or ResourceNavigationStatus.Activated or ResourceNavigationStatus.Navigated or ResourceNavigationStatus.Focused or ResourceNavigationStatus.Noop;
}
