/*
 * Abstracts dialing a telephone number with a context string, returning a result asynchronously.
 */
namespace FELIS.Module.Services;

public interface IFelisTelefonDialer
{
    Task<FelisTelefonDialResult> DialAsync(
        string telefonnummer,
        string kontext,
        CancellationToken ct = default);
}
