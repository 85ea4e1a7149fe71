/*
 * Loads every Einsatz record from the injected string-id data store and flattens each one into a
 * list DTO for the FELIS module, copying the fields one to one.
 */
using FELIS.Module.Models;
using FELIS.Module.Services;
using FireDB.Models;
using FireDB.Services;

namespace FireDB;

public sealed class FelisEinsatzProvider : IEinsatzProvider
{
    private readonly IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> _store;

    public FelisEinsatzProvider(
        IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> store)
    {
        _store = store;
    }

    public async Task<IReadOnlyList<EinsatzListDto>> GetEinsaetzeAsync(CancellationToken ct = default)
    {
        var items = await _store.GetAllAsync();

        // Start time and postal code go through ToString only when present, so a missing value
        // stays null rather than becoming an empty string; the other fields are copied as they
        // are.
        return items
            .Select(x => new EinsatzListDto
            {
                EinsatzId = x.einsatz_id,
                Einsatznummer = x.einsatznummer,
                Einsatzstartdatum = x.einsatzstartdatum,
                Einsatzstartuhrzeit = x.einsatzstartuhrzeit?.ToString(),
                Einsatzschadenart = x.einsatzschadenart,
                Einsatzstrasse = x.einsatzstrasse,
                Einsatzpostleitzahl = x.einsatzpostleitzahl?.ToString(),
                Einsatzort = x.einsatzort
            })
            .ToList();
    }
}
