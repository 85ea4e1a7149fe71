/*
 * Sends connection checks and dial requests for a device to the adapter the registry resolves for
 * it. A missing adapter is turned into a failure result instead of an exception. Dialing
 * normalizes the number, writes it back into the request and lets the adapter dial. Fields the
 * adapter leaves null in its result are then filled from the normalized number, the device and the
 * adapter info.
 */
using FireDB.Models.Telefonie;

namespace FireDB.Services.Telefonie;

public sealed class TelefonService
{
    private readonly TelefonAdapterRegistry _registry;
    private readonly TelefonnummerNormalizer _normalizer;

    public TelefonService(TelefonAdapterRegistry registry, TelefonnummerNormalizer normalizer)
    {
        _registry = registry;
        _normalizer = normalizer;
    }

    public IReadOnlyList<TelefonAdapterInfoDto> GetAdapterInfos() => _registry.AdapterInfos;

    public async Task<TelefonConnectionCheckResultDto> CheckConnectionAsync(TelefonDeviceDto device, CancellationToken ct = default)
    {
        var adapter = _registry.Resolve(device);
        if (adapter == null)
            return new TelefonConnectionCheckResultDto { success = false, status = "Kein Adapter", message = $"Kein Adapter fuer '{device.adapter_key}' registriert." };

        return await adapter.CheckConnectionAsync(device, ct);
    }

    public async Task<TelefonDialResultDto> DialAsync(TelefonDeviceDto device, TelefonDialRequestDto request, CancellationToken ct = default)
    {
        // An empty normalized result stops here before the adapter lookup, so adapters only ever
        // receive non-empty numbers.
        var normalized = _normalizer.Normalize(request.telefonnummer);
        if (string.IsNullOrWhiteSpace(normalized))
            return new TelefonDialResultDto { success = false, device_id = device.device_id, message = "Keine gueltige Telefonnummer angegeben." };

        // Changes the caller's request so that the adapter receives the normalized form.
        request.telefonnummer = normalized;

        var adapter = _registry.Resolve(device);
        if (adapter == null)
            return new TelefonDialResultDto { success = false, device_id = device.device_id, normalized_number = normalized, message = $"Kein Adapter fuer '{device.adapter_key}' registriert." };

        var result = await adapter.DialAsync(device, request, ct);
        // ??= keeps the values the adapter set and fills only nulls.
        result.normalized_number ??= normalized;
        result.device_id ??= device.device_id;
        result.adapter_key ??= adapter.Info.adapter_key;
        return result;
    }
}
