namespace FireDB.Shared.Navigation;

/// <summary>
/// Führt Anmelde- und Capability-Prüfung von fachlichem Routing und Rendern zusammen.
/// </summary>
public interface IResourceNavigationAuthorization
{
    /// <summary>
    /// Erfasst den zu Beginn einer Navigation gültigen Sitzungs- und Berechtigungsstand.
    /// </summary>
    ResourceNavigationSession CaptureSession();

    /// <summary>
    /// Prüft, ob eine Anmeldung für Ressourcen-Navigation aktuell vorhanden ist.
    /// </summary>
    bool IsAuthenticated(ResourceNavigationSession session);

    /// <summary>
    /// Prüft, ob der Navigationssnapshot noch zum aktuellen Host gehört.
    /// </summary>
    bool IsCurrent(ResourceNavigationSession session);

    /// <summary>
    /// Prüft die erforderliche Capability auf Basis des aktuellen Desktop-Zugriffsstands.
    /// </summary>
    bool CanAccess(string targetId);
}
