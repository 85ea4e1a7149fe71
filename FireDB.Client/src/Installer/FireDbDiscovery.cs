/*
 * Holds a server's discovery document, with each property bound to a snake_case JSON key by
 * JsonPropertyName.
 */
using System.Net.Http.Json;

namespace FireDB.Client.Installer;

/// <summary>
/// The version fields and bootstrap_state stay plain strings, so nothing in this record parses,
/// compares or range-checks them; discovery_schema is the only numeric field.
/// </summary>
public sealed record FireDbDiscovery(
    [property: System.Text.Json.Serialization.JsonPropertyName("product")] string Product,
    [property: System.Text.Json.Serialization.JsonPropertyName("discovery_schema")] int DiscoverySchema,
    [property: System.Text.Json.Serialization.JsonPropertyName("server_id")] string ServerId,
    [property: System.Text.Json.Serialization.JsonPropertyName("display_name")] string DisplayName,
    [property: System.Text.Json.Serialization.JsonPropertyName("server_version")] string ServerVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("api_contract_version")] string ApiContractVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("api_base")] string ApiBase,
    [property: System.Text.Json.Serialization.JsonPropertyName("bootstrap_state")] string BootstrapState,
    [property: System.Text.Json.Serialization.JsonPropertyName("bootstrap_api_version")] string BootstrapApiVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("min_supported_client_version")] string MinSupportedClientVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("max_supported_client_version")] string MaxSupportedClientVersion);
