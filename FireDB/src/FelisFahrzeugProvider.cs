/*
 * Reads all vehicles from the injected data store and maps each one to a list DTO for the FELIS
 * module.
 */
using FELIS.Module.Models;
using FELIS.Module.Services;
using FireDB.Models;
using FireDB.Services;

namespace FireDB;

public sealed class FelisFahrzeugProvider : IFahrzeugProvider
{
    private readonly IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> _store;

    public FelisFahrzeugProvider(
        IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> store)
    {
        _store = store;
    }

    public async Task<IReadOnlyList<FahrzeugListDto>> GetFahrzeugeAsync(CancellationToken ct = default)
    {
        var items = await _store.GetAllAsync();

        // A null id, identifier or type becomes an empty string, so readers of the list never see
        // null in those three fields; the active flag is copied unchanged.
        return items
            .Select(x => new FahrzeugListDto
            {
                FahrzeugId = x.fahrzeug_id ?? "",
                FahrzeugKennung = x.fahrzeug_kennung ?? "",
                FahrzeugTyp = x.fahrzeug_typ ?? "",
                FahrzeugAktiv = x.fahrzeug_aktiv
            })
            .ToList();
    }
}
