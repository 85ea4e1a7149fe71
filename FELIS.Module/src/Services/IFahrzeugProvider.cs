/*
 * Source of the Fahrzeug list rows, fetched async; the caller may cancel through the token.
 */
using FELIS.Module.Models;

namespace FELIS.Module.Services;

public interface IFahrzeugProvider
{
    Task<IReadOnlyList<FahrzeugListDto>> GetFahrzeugeAsync(CancellationToken ct = default);
}
