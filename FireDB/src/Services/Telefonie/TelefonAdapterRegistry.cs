/*
 * Keeps the injected adapters in a fixed order, sorted by category text and then by name, and
 * picks one for a device by trying three rules in turn. That order decides which adapter wins when
 * several qualify.
 */
using FireDB.Models.Telefonie;
using System.Collections.Generic;
using System.Linq;

namespace FireDB.Services.Telefonie;

public sealed class TelefonAdapterRegistry
{
    private readonly List<ITelefonAdapter> _adapters;

    public TelefonAdapterRegistry(IEnumerable<ITelefonAdapter> adapters)
    {
        _adapters = adapters.OrderBy(x => x.Info.kategorie).ThenBy(x => x.Info.name).ToList();
    }

    public IReadOnlyList<ITelefonAdapter> Adapters => _adapters;

    public IReadOnlyList<TelefonAdapterInfoDto> AdapterInfos => _adapters.Select(x => x.Info).ToList();

    public ITelefonAdapter Resolve(TelefonDeviceDto device)
    {
        // Rules, in order: key match via CanHandle, then case-insensitive protocol equality, then
        // vendor substring (a device hersteller "AVM FRITZ!Box" contains "AVM"). A blank
        // hersteller skips the last rule, and if nothing matches the result is null.
        return _adapters.FirstOrDefault(x => x.CanHandle(device))
               ?? _adapters.FirstOrDefault(x => x.Info.protokolle.Any(p => string.Equals(p, device.protokoll, StringComparison.OrdinalIgnoreCase)))
               ?? _adapters.FirstOrDefault(x => !string.IsNullOrWhiteSpace(device.hersteller)
                                             && x.Info.hersteller.Any(h => device.hersteller.Contains(h, StringComparison.OrdinalIgnoreCase)));
    }
}
