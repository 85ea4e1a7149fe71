namespace FireDB.Client.Services;

/// <summary>
/// Dienst zur Überwachung der Netzwerkverfügbarkeit.
/// </summary>
public interface IConnectivityService
{
    /// <summary>
    /// Current network availability as seen by the client at the moment of reading.
    /// </summary>
    bool IsOnline { get; }
}
