/*
 * Supplies default behaviour for phone adapters: a subclass provides only Info, and matching,
 * connection checks and dialing all work from that metadata. The check and the dial return
 * placeholder results with success = false and do not contact a device.
 */
using FireDB.Models.Telefonie;

namespace FireDB.Services.Telefonie;

public abstract class TelefonAdapterBase : ITelefonAdapter
{
    public abstract TelefonAdapterInfoDto Info { get; }

    /// <summary>
    /// The key match ignores case, so a device key "SIP_URI" matches an adapter keyed "sip_uri".
    /// string.Equals also treats two null keys as equal.
    /// </summary>
    public virtual bool CanHandle(TelefonDeviceDto device)
        => string.Equals(device.adapter_key, Info.adapter_key, StringComparison.OrdinalIgnoreCase);

    public virtual Task<TelefonConnectionCheckResultDto> CheckConnectionAsync(
        TelefonDeviceDto device,
        CancellationToken ct = default)
    {
        return Task.FromResult(new TelefonConnectionCheckResultDto
        {
            success = false,
            status = "Vorbereitet",
            message = $"Adapter '{Info.name}' ist registriert. Echte Verbindungstests werden im konkreten Adapter implementiert."
        });
    }

    public virtual Task<TelefonDialResultDto> DialAsync(
        TelefonDeviceDto device,
        TelefonDialRequestDto request,
        CancellationToken ct = default)
    {
        // The requested number is echoed unnormalized as normalized_number, and success stays
        // false, so callers see a failed dial carrying this message.
        return Task.FromResult(new TelefonDialResultDto
        {
            success = false,
            device_id = device.device_id,
            adapter_key = Info.adapter_key,
            normalized_number = request.telefonnummer,
            message = $"Routing fuer '{Info.name}' vorbereitet. Hersteller-/Protokollbefehl ist noch nicht aktiv implementiert."
        });
    }
}
