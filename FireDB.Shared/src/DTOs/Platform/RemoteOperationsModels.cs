/*
 * Two JSON records describe one remote operations endpoint over SSH. The read record reports
 * settings and status, exposing the credential only as a configured flag and the emergency email
 * only in masked form. The update record carries the raw credential and email, plus monitoring
 * settings, with an optional expected revision.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// Policy keeps each value as a raw JsonElement, so any JSON shape passes through without a fixed
/// type. The timestamps are nullable and can stay null.
/// </summary>
public sealed record RemoteOperationsEndpointDto(
    [property: JsonPropertyName("endpointId")] string EndpointId,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("sshPort")] int SshPort,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("authenticationMethod")] string AuthenticationMethod,
    [property: JsonPropertyName("credentialConfigured")] bool CredentialConfigured,
    [property: JsonPropertyName("hostKeyFingerprint")] string HostKeyFingerprint,
    [property: JsonPropertyName("emergencyEmailMasked")] string EmergencyEmailMasked,
    [property: JsonPropertyName("installationState")] string InstallationState,
    [property: JsonPropertyName("installedVersion")] string InstalledVersion,
    [property: JsonPropertyName("lastCheckedAtUtc")] DateTimeOffset? LastCheckedAtUtc,
    [property: JsonPropertyName("lastSuccessAtUtc")] DateTimeOffset? LastSuccessAtUtc,
    [property: JsonPropertyName("lastErrorCode")] string LastErrorCode,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("policy")] Dictionary<string, JsonElement> Policy);

/// <summary>
/// ExpectedRevision is nullable, so callers may leave it out. A constructor call that omits the
/// last four arguments gets 60 seconds, 3, 15 minutes and 4 hours.
/// </summary>
public sealed record RemoteOperationsUpdateDto(
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("sshPort")] int SshPort,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("authenticationMethod")] string AuthenticationMethod,
    [property: JsonPropertyName("credential")] string Credential,
    [property: JsonPropertyName("hostKeyFingerprint")] string HostKeyFingerprint,
    [property: JsonPropertyName("emergencyEmail")] string EmergencyEmail,
    [property: JsonPropertyName("expectedRevision")] long? ExpectedRevision,
    [property: JsonPropertyName("monitoringIntervalSeconds")] int MonitoringIntervalSeconds = 60,
    [property: JsonPropertyName("failureThreshold")] int FailureThreshold = 3,
    [property: JsonPropertyName("rpoMinutes")] int RpoMinutes = 15,
    [property: JsonPropertyName("rtoHours")] int RtoHours = 4);
