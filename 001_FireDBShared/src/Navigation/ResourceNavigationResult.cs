namespace FireDB.Shared.Navigation;

/// <summary>
/// Ergebnis eines Navigationsversuchs.
/// </summary>
public sealed record ResourceNavigationResult(ResourceNavigationStatus Status)
{
    /// <summary><c>true</c>, wenn die Navigation erfolgreich ausgelöst wurde.</summary>
    public bool Succeeded => Status is ResourceNavigationStatus.Navigated or ResourceNavigationStatus.Noop;
}
