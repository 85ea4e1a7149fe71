/*
 * Dials a number for the FELIS module by choosing one configured phone interface from the store,
 * passing the number and context to TelefonService, and turning its reply into a
 * FelisTelefonDialResult. The store and the service are injected once and used only inside
 * DialAsync.
 */
using FELIS.Module.Services;
using FireDB.Models.Telefonie;

namespace FireDB.Services.Telefonie;

public sealed class FelisTelefonDialer : IFelisTelefonDialer
{
    private readonly TelefonSchnittstelleStore _store;
    private readonly TelefonService _telefonService;

    public FelisTelefonDialer(TelefonSchnittstelleStore store, TelefonService telefonService)
    {
        _store = store;
        _telefonService = telefonService;
    }

    public async Task<FelisTelefonDialResult> DialAsync(string telefonnummer, string kontext, CancellationToken ct = default)
    {
        var devices = await _store.GetDevicesAsync(ct);
        // Preference is the first active device, else the first default one, else simply the
        // first. So devices [A standard, B active] pick B, and only an empty list reaches the null
        // check.
        var device = devices.FirstOrDefault(x => x.ist_aktiv) ?? devices.FirstOrDefault(x => x.ist_standard) ?? devices.FirstOrDefault();
        if (device is null)
            return new FelisTelefonDialResult(false, "Keine aktive Telefon-Schnittstelle konfiguriert.");

        var result = await _telefonService.DialAsync(device, new TelefonDialRequestDto
        {
            telefonnummer = telefonnummer,
            device_id = device.device_id,
            kontext = kontext
        }, ct);

        var message = result.message;
        // A blank or null normalized number leaves the service message unchanged. Otherwise the
        // message gains a suffix, so "OK" becomes "OK Nummer: " followed by the number.
        if (!string.IsNullOrWhiteSpace(result.normalized_number))
            message += " Nummer: " + result.normalized_number;

        return new FelisTelefonDialResult(result.success, message, result.normalized_number, device.display_name, result.adapter_key);
    }
}
