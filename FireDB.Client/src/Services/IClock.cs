namespace FireDB.Client.Services;

/// <summary>
/// Abstraktion für die Systemzeit. Ermöglicht Tests ohne Echtzeit-Abhängigkeit.
/// </summary>
public interface IClock
{
    /// <summary>
    /// Current time as an offset value in UTC.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}
