/*
 * Asynchronous client contract for Einsatz and Dienst participations, the current Einsatz and
 * Dienst, vehicles, breathing-apparatus use and Excel exports.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FireDB.Services;

public interface IApiService
{
    /// <summary>
    /// Looks up participations by the Einsatz number string, whereas GetEinsatzteilnahmenAsync
    /// takes the numeric id.
    /// </summary>
    Task<IList<EinsatzteilnahmeRow>> GetEinsatzteilnahmenByNummerAsync(string einsatznummer);
    Task<IList<DienstteilnahmeRow>> GetDienstteilnahmenByNummerAsync(string dienstnummer);
    Task<EinsatzDto> GetAktuellenEinsatzAsync();
    Task<IList<FahrzeugDto>> GetFahrzeugAsync();
    Task<int> UpsertEinsatzteilnahmenAsync(EinsatzteilnahmenUpsertRequest req);
    /// <summary>
    /// The export arrives as a Stream rather than as parsed rows.
    /// </summary>
    Task<Stream> ExportEinsatzteilnahmenXlsxAsync(string einsatznummer);
    Task<DienstDto> GetAktuellenDienstAsync();
    Task<int> AddDienstteilnahmenAsync(string dienstnummer, string mitgliedUuid);
    Task<Stream> ExportDienstteilnahmenXlsxAsync(string dienstnummer);
    Task<IList<EinsatzteilnahmeRow>> GetEinsatzteilnahmenAsync(int einsatzId);
    Task<IList<DienstteilnahmeRow>> GetDienstteilnahmenAsync(int dienstId);
    /// <summary>
    /// Only the Einsaetze and Dienste list methods accept a CancellationToken; the other calls take
    /// none.
    /// </summary>
    Task<IList<FireDB.Models.EinsatzReadDto>> GetEinsaetzeAsync(CancellationToken ct = default);
    Task<IList<FireDB.Models.DienstReadDto>> GetDiensteAsync(CancellationToken ct = default);
    Task<IList<NutzungRowDto>> GetNutzungPaGeraetByEinsatznummerAsync(string einsatznummer);
    Task<IList<FireDB.Models.EinsatzReadDto>> GetEinsaetzeMitTeilnahmeByMitgliedAsync(string mitgliedUuid, CancellationToken ct = default);
}
