using System;

namespace FireDB.Config;
/// <summary>
/// Provides client identifiers.
/// WorkstationId comes from AppConfig.
/// InstanceId is unique per application session (generated once per process).
/// Compound ClientId = "WS-{WorkstationId}:{InstanceId}".
/// </summary>
public static class ClientIdProvider
{

    /// <summary>
    /// This is created once per process, so every call in one run returns the same 32-digit hex
    /// value.
    /// </summary>
    private static readonly string _instanceId = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Workstation ID from AppConfig.
    /// </summary>
    public static string GetWorkstationId()
    {
        return AppConfig.GetWorkstationId();
    }

    /// <summary>
    /// Session-unique instance ID (hex string, no hyphens).
    /// </summary>
    public static string GetInstanceId() => _instanceId;

    /// <summary>
    /// Compound client identifier: "WS-{WorkstationId}:{InstanceId}"
    /// </summary>
    public static string GetClientId()
    {
        // For example, workstation 7 gives WS-7: followed by the 32 hex digits.
        return $"WS-{GetWorkstationId()}:{GetInstanceId()}";
    }
}
