/*
 * Record of the server addresses and identity the client connects to; UpdateChannel defaults to
 * "stable".
 */
namespace FireDB.Config;

public sealed record ClientConfiguration(
    int Schema,
    string ServerBaseUrl,
    string ApiBaseUrl,
    string ServerId,
    string ServerDisplayName,
    string UpdateChannel = "stable");
