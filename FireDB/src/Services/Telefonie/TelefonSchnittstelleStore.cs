/*
 * Keeps telephone device records and network discovery suggestions. Device calls go to an HTTP
 * backend under "telefonie/devices" when the client has a base address, and otherwise use an
 * in-memory list. Each backend call is wrapped so that any exception drops through to the local
 * path, which keeps the store usable without a server. GetDevicesAsync, SaveDeviceAsync and
 * SetActiveDeviceAsync seed one default device before using the local list. Discovery is purely
 * local: RunDiscoveryAsync replaces the suggestion list, and CreateDeviceFromDiscoveryAsync turns
 * one suggestion into a device through SaveDeviceAsync.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FireDB.Models.Telefonie;

namespace FireDB.Services.Telefonie;

public sealed class TelefonSchnittstelleStore
{
    /// <summary>
    /// Optional; when it is null or has no BaseAddress, every device method works only on
    /// _fallbackDevices.
    /// </summary>
    private readonly HttpClient? _http;
    /// <summary>
    /// Web defaults give case-insensitive property matching when reading the backend's JSON.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Local device list used when the backend is not reachable; EnsureSeed adds one default entry
    /// whenever it is found empty.
    /// </summary>
    private readonly List<TelefonDeviceDto> _fallbackDevices = new();
    /// <summary>
    /// Suggestions from the last discovery run; each RunDiscoveryAsync call replaces the whole
    /// list.
    /// </summary>
    private readonly List<TelefonDiscoveryResultDto> _discoveryResults = new();

    public TelefonSchnittstelleStore(HttpClient? http = null)
    {
        _http = http;
    }

    public async Task<List<TelefonDeviceDto>> GetDevicesAsync(CancellationToken ct = default)
    {
        // The backend is tried only with a base address, because the relative paths below need one
        // to resolve.
        if (_http?.BaseAddress is not null)
        {
            try
            {
                // Connection errors, a failing status from EnsureSuccessStatusCode and unreadable
                // JSON all land in the catch and continue with local data.
                var response = await _http.GetAsync("telefonie/devices", ct);
                response.EnsureSuccessStatusCode();
                // A null JSON body yields an empty list rather than falling back to local data.
                return await response.Content.ReadFromJsonAsync<List<TelefonDeviceDto>>(_json, ct) ?? new();
            }
            catch
            {
                // Fallback bleibt offline/lokal bedienbar.
            }
        }

        EnsureSeed();
        // Returns clones, so callers editing the items cannot change the stored list; changes go
        // back only through SaveDeviceAsync.
        return _fallbackDevices.Select(Clone).ToList();
    }

    public async Task<TelefonDeviceDto> SaveDeviceAsync(TelefonDeviceDto dto, CancellationToken ct = default)
    {
        if (_http?.BaseAddress is not null)
        {
            try
            {
                // Only an id that parses as a GUID is sent as PUT, and an empty or other id
                // creates via POST. Ids generated locally in "N" format also parse, so a device
                // saved offline is first tried with PUT once the backend answers.
                bool exists = !string.IsNullOrWhiteSpace(dto.device_id) && Guid.TryParse(dto.device_id, out _);
                HttpResponseMessage response = exists
                    ? await _http.PutAsJsonAsync("telefonie/devices/" + Uri.EscapeDataString(dto.device_id!), ToUpdateBody(dto), _json, ct)
                    : await _http.PostAsJsonAsync("telefonie/devices", ToCreateBody(dto), _json, ct);

                // A 404 on PUT means the backend does not know the id, for example for a device
                // created offline, so it is created with POST instead and the server's response is
                // returned.
                if (response.StatusCode == HttpStatusCode.NotFound && exists)
                {
                    response = await _http.PostAsJsonAsync("telefonie/devices", ToCreateBody(dto), _json, ct);
                }

                response.EnsureSuccessStatusCode();
                // A null response body returns the submitted dto unchanged.
                return await response.Content.ReadFromJsonAsync<TelefonDeviceDto>(_json, ct) ?? dto;
            }
            catch
            {
                // Fallback bleibt offline/lokal bedienbar.
            }
        }

        EnsureSeed();
        // Offline, saving an active device clears the flag on all others, so at most one stays
        // active; saving an inactive one leaves the others as they are.
        if (dto.ist_aktiv)
        {
            foreach (var x in _fallbackDevices.Where(x => x.device_id != dto.device_id)) x.ist_aktiv = false;
        }

        // Matching uses the exact device_id, so an unknown non-empty id is added under that id.
        var existing = _fallbackDevices.FirstOrDefault(x => x.device_id == dto.device_id);
        if (existing is null)
        {
            // Writes into the caller's dto as well, so both the caller's object and the returned
            // clone carry the new id.
            dto.device_id = string.IsNullOrWhiteSpace(dto.device_id) ? Guid.NewGuid().ToString("N") : dto.device_id;
            _fallbackDevices.Add(Clone(dto));
        }
        else
        {
            // Copy overwrites every field except device_id.
            Copy(dto, existing);
        }

        // A clone again, so the stored entry and the caller's object stay separate.
        return Clone(dto);
    }

    public async Task<TelefonDeviceDto?> SetActiveDeviceAsync(string deviceId, CancellationToken ct = default)
    {
        // A blank id returns null without any backend call or local change.
        if (string.IsNullOrWhiteSpace(deviceId)) return null;

        if (_http?.BaseAddress is not null)
        {
            try
            {
                var response = await _http.PostAsync("telefonie/devices/" + Uri.EscapeDataString(deviceId) + "/activate", null, ct);
                // A 404 from the backend falls through to local activation; other failing statuses
                // throw and are caught like every other error.
                if (response.StatusCode != HttpStatusCode.NotFound)
                {
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadFromJsonAsync<TelefonDeviceDto>(_json, ct);
                }
            }
            catch
            {
                // Fallback bleibt offline/lokal bedienbar.
            }
        }

        EnsureSeed();
        TelefonDeviceDto? active = null;
        foreach (var x in _fallbackDevices)
        {
            // Sets the flag on every entry, so all others become inactive. If no id matches, every
            // device ends up inactive and null is returned.
            x.ist_aktiv = x.device_id == deviceId;
            if (x.ist_aktiv) active = x;
        }

        return active is null ? null : Clone(active);
    }

    public async Task DeleteDeviceAsync(string deviceId, CancellationToken ct = default)
    {
        if (_http?.BaseAddress is not null)
        {
            try
            {
                var response = await _http.DeleteAsync("telefonie/devices/" + Uri.EscapeDataString(deviceId), ct);
                // Unlike activation, a 404 counts as deleted and returns without touching the
                // local list; only exceptions reach the local removal.
                if (response.StatusCode != HttpStatusCode.NotFound) response.EnsureSuccessStatusCode();
                return;
            }
            catch
            {
                // Fallback bleibt offline/lokal bedienbar.
            }
        }

        // No seeding happens here, so removing the last device leaves the list empty until a
        // seeding method adds the default entry again.
        _fallbackDevices.RemoveAll(x => x.device_id == deviceId);
    }

    public Task<List<TelefonDiscoveryResultDto>> GetDiscoveryResultsAsync(CancellationToken ct = default)
    {
        // Seeds on the first call only; later calls return the results of the last run.
        EnsureDiscoverySeed();
        return Task.FromResult(_discoveryResults.Select(Clone).ToList());
    }

    public Task<List<TelefonDiscoveryResultDto>> RunDiscoveryAsync(string? ipRange, CancellationToken ct = default)
    {
        // Clearing first makes repeated runs replace the results instead of piling them up.
        _discoveryResults.Clear();

        // For example, "  Halle " becomes the status "Vorschlag aus Halle", and a null or blank
        // range gives "Vorschlag aus Lokales Netz".
        string rangeDisplay = string.IsNullOrWhiteSpace(ipRange) ? "Lokales Netz" : ipRange.Trim();
        // Three fixed entries ordered by falling vertrauen (88, 76, 68). Their
        // adapter_key_vorschlag later decides adapter_key and adaptertyp in
        // CreateDeviceFromDiscoveryAsync.
        _discoveryResults.AddRange(new[]
        {
            new TelefonDiscoveryResultDto
            {
                quelle = "SSDP/UPnP",
                ip_adresse = "192.168.178.1",
                hostname = "fritz.box",
                hersteller = "AVM",
                modell = "FRITZ!Box",
                protokoll = "TR-064",
                adapter_key_vorschlag = "fritzbox_tr064",
                vertrauen = 88,
                status = "Vorschlag aus " + rangeDisplay
            },
            new TelefonDiscoveryResultDto
            {
                quelle = "HTTP-Fingerprint",
                ip_adresse = "192.168.178.42",
                hostname = "elw-telefon-1",
                hersteller = "Yealink",
                modell = "T54W",
                protokoll = "HTTP/XML",
                adapter_key_vorschlag = "yealink_http",
                vertrauen = 76,
                status = "Vorschlag aus " + rangeDisplay
            },
            new TelefonDiscoveryResultDto
            {
                quelle = "SIP-Portscan",
                ip_adresse = "192.168.178.10",
                hostname = "pbx",
                hersteller = "Asterisk",
                modell = "FreePBX",
                protokoll = "AMI/SIP",
                adapter_key_vorschlag = "asterisk_ami",
                vertrauen = 68,
                status = "Vorschlag aus " + rangeDisplay
            }
        });

        // Returns clones, as the other read methods do.
        return Task.FromResult(_discoveryResults.Select(Clone).ToList());
    }

    public async Task<TelefonDeviceDto> CreateDeviceFromDiscoveryAsync(TelefonDiscoveryResultDto result, CancellationToken ct = default)
    {
        // The empty device_id makes SaveDeviceAsync POST online or generate a new GUID offline, so
        // each call creates a new device, even for the same result. adaptertyp becomes "PBX" when
        // the suggested key contains either marker tested case-insensitively, else "Telefon". A
        // missing suggestion gives adapter_key "sip_uri", and a missing protokoll gives "HTTP".
        var dto = new TelefonDeviceDto
        {
            device_id = string.Empty,
            name = result.display_name,
            hersteller = result.hersteller,
            modell = result.modell,
            ip_adresse = result.ip_adresse,
            hostname = result.hostname,
            mac_adresse = result.mac_adresse,
            protokoll = result.protokoll ?? "HTTP",
            adapter_key = result.adapter_key_vorschlag ?? "sip_uri",
            adaptertyp = (result.adapter_key_vorschlag ?? string.Empty).Contains("asterisk", StringComparison.OrdinalIgnoreCase) || (result.adapter_key_vorschlag ?? string.Empty).Contains("3cx", StringComparison.OrdinalIgnoreCase) ? "PBX" : "Telefon",
            status = "Aus Discovery uebernommen",
            last_seen_at = result.found_at
        };

        return await SaveDeviceAsync(dto, ct);
    }

    private void EnsureSeed()
    {
        // Seeds only into an empty list, so existing entries are never overwritten.
        if (_fallbackDevices.Count > 0) return;
        _fallbackDevices.Add(new TelefonDeviceDto
        {
            device_id = Guid.NewGuid().ToString("N"),
            name = "ELW Standardtelefon",
            standort = "Einsatzleitwagen",
            hersteller = "Nicht konfiguriert",
            modell = "-",
            adapter_key = "sip_uri",
            protokoll = "SIP-URI",
            adaptertyp = "Telefon",
            status = "Konfiguration offen",
            ist_aktiv = true,
            ist_standard = true,
            notizen = "Startprofil. Bitte reales Telefon oder PBX aus Discovery uebernehmen oder manuell konfigurieren."
        });
    }

    private void EnsureDiscoverySeed()
    {
        if (_discoveryResults.Count > 0) return;
        // The returned task can be dropped, because RunDiscoveryAsync fills the list before it
        // returns.
        _ = RunDiscoveryAsync("Lokales Netz");
    }

    /// <summary>
    /// The body leaves out device_id, so the server picks the id on POST; on PUT the id travels
    /// only in the URL.
    /// </summary>
    private static object ToCreateBody(TelefonDeviceDto x) => new
    {
        name = x.name, standort = x.standort, hersteller = x.hersteller, modell = x.modell, firmware = x.firmware,
        seriennummer = x.seriennummer, ip_adresse = x.ip_adresse, hostname = x.hostname, mac_adresse = x.mac_adresse,
        adapter_key = x.adapter_key, protokoll = x.protokoll, adaptertyp = x.adaptertyp, nebenstelle = x.nebenstelle,
        benutzername = x.benutzername, secret_ref = x.secret_ref, status = x.status, ist_aktiv = x.ist_aktiv,
        ist_standard = x.ist_standard, last_seen_at = x.last_seen_at, notizen = x.notizen
    };

    /// <summary>
    /// Update and create send the same fields.
    /// </summary>
    private static object ToUpdateBody(TelefonDeviceDto x) => ToCreateBody(x);

    /// <summary>
    /// Copies every field, device_id included, into a new instance that is separate from the stored
    /// one.
    /// </summary>
    private static TelefonDeviceDto Clone(TelefonDeviceDto x) => new()
    {
        device_id = x.device_id, name = x.name, standort = x.standort, hersteller = x.hersteller, modell = x.modell,
        firmware = x.firmware, seriennummer = x.seriennummer, ip_adresse = x.ip_adresse, hostname = x.hostname,
        mac_adresse = x.mac_adresse, adapter_key = x.adapter_key, protokoll = x.protokoll, adaptertyp = x.adaptertyp,
        nebenstelle = x.nebenstelle, benutzername = x.benutzername, secret_ref = x.secret_ref, status = x.status,
        ist_aktiv = x.ist_aktiv, ist_standard = x.ist_standard, last_seen_at = x.last_seen_at, notizen = x.notizen
    };

    private static TelefonDiscoveryResultDto Clone(TelefonDiscoveryResultDto x) => new()
    {
        discovery_id = x.discovery_id, quelle = x.quelle, ip_adresse = x.ip_adresse, hostname = x.hostname,
        mac_adresse = x.mac_adresse, hersteller = x.hersteller, modell = x.modell, protokoll = x.protokoll,
        adapter_key_vorschlag = x.adapter_key_vorschlag, vertrauen = x.vertrauen, status = x.status, found_at = x.found_at
    };

    /// <summary>
    /// Every field except device_id is copied, so the target keeps its identity in the list.
    /// </summary>
    private static void Copy(TelefonDeviceDto source, TelefonDeviceDto target)
    {
        target.name = source.name; target.standort = source.standort; target.hersteller = source.hersteller;
        target.modell = source.modell; target.firmware = source.firmware; target.seriennummer = source.seriennummer;
        target.ip_adresse = source.ip_adresse; target.hostname = source.hostname; target.mac_adresse = source.mac_adresse;
        target.adapter_key = source.adapter_key; target.protokoll = source.protokoll; target.adaptertyp = source.adaptertyp;
        target.nebenstelle = source.nebenstelle; target.benutzername = source.benutzername; target.secret_ref = source.secret_ref;
        target.status = source.status; target.ist_aktiv = source.ist_aktiv; target.ist_standard = source.ist_standard;
        target.last_seen_at = source.last_seen_at; target.notizen = source.notizen;
    }
}
