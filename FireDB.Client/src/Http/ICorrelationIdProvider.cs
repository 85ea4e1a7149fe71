/*
 * Returns a correlation ID string on each call.
 */
namespace FireDB.Client.Http;

public interface ICorrelationIdProvider
{
    string GetCorrelationId();
}
