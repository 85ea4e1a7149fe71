using System.Threading;
using System.Threading.Tasks;
using FireDB.Models;
using FireDB.Models.Telefonie;

namespace FireDB.Services.Telefonie;

/// <summary>
/// Definiert den gemeinsamen Adaptervertrag aller Telefonhersteller.
/// </summary>
/// <remarks>
/// Der Koordinator übergibt nur bereits serverseitig aufgelöste, normalisierte
/// <see cref="TelefonDeviceDto"/>-Werte. Adapter dürfen deshalb keine eigene
/// Herstellerfestlegung treffen und benötigen keinen Zugriff auf rohe Einstellungen.
/// </remarks>
public interface ITelefonAdapter
{
    /// <summary>
    /// Liefert die anonym serialisierbare Beschreibung des Adapters und seiner Fähigkeiten.
    /// </summary>
    /// <value>Eine read-only Adapterinformation; stiller globaler Zustand wird nicht verwendet.</value>
    TelefonAdapterInfoDto Info { get; }

    /// <summary>
    /// Entscheidet, ob der Adapter für den aufgelösten Gerätedatensatz zuständig ist.
    /// </summary>
    /// <param name="device">Vom Server normalisierter Gerätedatensatz.</param>
    /// <returns><see langword="true"/> bei exakter Typ- oder sicherer Unterdiskriminator-Zuordnung.</returns>
    bool CanHandle(TelefonDeviceDto device);

    /// <summary>
    /// Prüft read-only die technische Erreichbarkeit eines aufgelösten Geräts.
    /// </summary>
    /// <param name="device">Vom Server normalisierter Gerätedatensatz.</param>
    /// <param name="ct">Abbruch des kurzen Gerätedienstaufrufs.</param>
    /// <returns>Bewertetes Prüfergebnis ohne Wähl-, Rückruf-, Telefonbuch- oder Gerätestatus-Schreibvorgang.</returns>
    Task<TelefonConnectionCheckResultDto> CheckConnectionAsync(
        TelefonDeviceDto device,
        CancellationToken ct = default);

    /// <summary>
    /// Stößt den technischen Wählvorgang genau eines aufgelösten Geräts an.
    /// </summary>
    /// <param name="device">Bereits über Typ, explizite Priorität und Rolle aufgelöstes Gerät.</param>
    /// <param name="request">Normalisierte Zielnummer und fachlicher Serververweis.</param>
    /// <param name="ct">Abbruch des kurzen Gerätedienstaufrufs.</param>
    /// <returns>Mapbares Ergebnis ohne Nummernmaskierung für die FireDB-Konsole.</returns>
    Task<TelefonDialResultDto> DialAsync(
        TelefonDeviceDto device,
        TelefonDialRequestDto request,
        CancellationToken ct = default);
}
