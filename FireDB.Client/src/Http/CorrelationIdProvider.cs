/*
 * Returns a new GUID as 32 hex digits without hyphens each call.
 */
namespace FireDB.Client.Http;

public sealed class CorrelationIdProvider : ICorrelationIdProvider
{
    public string GetCorrelationId()
        => Guid.NewGuid().ToString("N");
}
