using FireDB.Shared.DTOs.Einsatz;

namespace FireDB.Client.Repositories;

/// <summary>
/// Repository-Interface für Einsatz-Daten.
/// </summary>
public interface IEinsatzRepository
{
    /// <summary>
    /// Ruft aktive Einsätze für die aktuelle Organisation ab.
    /// </summary>
    Task<IReadOnlyList<EinsatzSummaryDto>> GetActiveEinsaetzeAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Ruft Details eines Einsatzes ab.
    /// </summary>
    Task<EinsatzDetailDto> GetEinsatzAsync(string einsatznummer, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Setzt den aktuellen Einsatz.
    /// </summary>
    void SetCurrentEinsatz(EinsatzSummaryDto einsatz);
    
    /// <summary>
    /// Ruft den aktuellen Einsatz ab.
    /// </summary>
    EinsatzSummaryDto GetCurrentEinsatz();
}
