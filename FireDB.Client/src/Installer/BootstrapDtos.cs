/*
 * Records carry the bootstrap request and result as JSON with snake_case property names.
 * BootstrapException pairs a message, which is passed to the base Exception, with an optional code
 * that may be null.
 */
using System;
using System.Text.Json.Serialization;
using FireDB.Client.Json;

namespace FireDB.Client.Installer;

public sealed record BootstrapRequest(
    [property: JsonPropertyName("bootstrap_code")]
    string BootstrapCode,

    [property: JsonPropertyName("product_key")]
    string ProductKey,

    [property: JsonPropertyName("admin_username")]
    string AdminUsername,

    [property: JsonPropertyName("admin_password")]
    string AdminPassword);

public sealed record BootstrapResult(
    [property: JsonPropertyName("status")]
    string Status,

    [property: JsonPropertyName("server_id")]
    string? ServerId,

    [property: JsonPropertyName("admin_username")]
    string AdminUsername);

public sealed class BootstrapException(string? code, string message) : Exception(message)
{
    public string? Code { get; } = code;
}
