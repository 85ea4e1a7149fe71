/*
 * Supplies client identity values for requests; only DeviceId may be null.
 */
namespace FireDB.Client.Http;

public interface IClientHeaderValueProvider
{
    string ClientId { get; }
    string? DeviceId { get; }
    string AppVersion { get; }
    string Platform { get; }
    string Build { get; }
}
