/*
 * Source of the Einsatz list, returned read-only; the caller may cancel it through the token.
 */
using FELIS.Module.Models;

namespace FELIS.Module.Services;

public interface IEinsatzProvider
{
    Task<IReadOnlyList<EinsatzListDto>> GetEinsaetzeAsync(CancellationToken ct = default);
}
