using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FireDB.Models;

namespace FireDB.Services;
public interface IEmailMonitorService
{
    /// <summary>
    /// The default limit here is 50, while ImportEmailsToEinsatzAsync treats a null limit as no
    /// limit.
    /// </summary>
    Task<IEnumerable<EmailIngestDto>> GetEmailsAsync(string? status = null, int limit = 50, CancellationToken ct = default);
    Task RunOnceAsync(CancellationToken ct = default);
    Task<int> DeleteAllInboxEmailsAsync();

    /// <summary>
    /// Importiert Emails als Einsaetze.
    /// </summary>
    /// <param name="status">Filtert nach Status (null = alle)</param>
    /// <param name="limit">Maximale Anzahl (null = alle)</param>
    Task<int> ImportEmailsToEinsatzAsync(string? status = null, int? limit = null);

    /// <summary>
    /// The result is nullable, so callers must handle missing settings.
    /// </summary>
    Task<EmailIngestSettingsDto?> GetSettingsAsync(CancellationToken ct = default);
    Task SaveSettingsAsync(EmailIngestSettingsDto settings, CancellationToken ct = default);
}
