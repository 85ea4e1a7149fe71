/*
 * Immutable records that fix the JSON shape of remote-agent preflight results, operation jobs,
 * restore points and recovery material, with no behaviour of their own. Every property carries an
 * explicit JsonPropertyName, so System.Text.Json reads and writes these camelCase keys whatever
 * naming policy the serializer options set. Being records, they compare by value and can be copied
 * with `with` expressions.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// FreeDiskBytes and PermissionsOk are nullable, so a JSON null leaves them null. A null here is
/// distinct from zero bytes or false.
/// </summary>
public sealed record RemotePreflightDto([property: System.Text.Json.Serialization.JsonPropertyName("success")] bool Success,
    [property: System.Text.Json.Serialization.JsonPropertyName("fingerprint")] string Fingerprint,
    [property: System.Text.Json.Serialization.JsonPropertyName("fingerprintConfirmationRequired")] bool FingerprintConfirmationRequired,
    [property: System.Text.Json.Serialization.JsonPropertyName("operatingSystem")] string OperatingSystem,
    [property: System.Text.Json.Serialization.JsonPropertyName("architecture")] string Architecture,
    [property: System.Text.Json.Serialization.JsonPropertyName("freeDiskBytes")] long? FreeDiskBytes,
    [property: System.Text.Json.Serialization.JsonPropertyName("permissionsOk")] bool? PermissionsOk,
    [property: System.Text.Json.Serialization.JsonPropertyName("message")] string Message);

/// <summary>
/// Result keeps each value as a raw JsonElement, so jobs of different types can return differently
/// shaped results without new types. Readers must check ValueKind before converting a value.
/// CompletedAtUtc stays null until a completion time is supplied.
/// </summary>
public sealed record RemoteOperationsJobDto(
    [property: System.Text.Json.Serialization.JsonPropertyName("jobId")] string JobId,
    [property: System.Text.Json.Serialization.JsonPropertyName("role")] string Role,
    [property: System.Text.Json.Serialization.JsonPropertyName("jobType")] string JobType,
    [property: System.Text.Json.Serialization.JsonPropertyName("state")] string State,
    [property: System.Text.Json.Serialization.JsonPropertyName("errorCode")] string ErrorCode,
    [property: System.Text.Json.Serialization.JsonPropertyName("requestedAtUtc")] DateTimeOffset RequestedAtUtc,
    [property: System.Text.Json.Serialization.JsonPropertyName("completedAtUtc")] DateTimeOffset? CompletedAtUtc,
    [property: System.Text.Json.Serialization.JsonPropertyName("result")] Dictionary<string, JsonElement> Result);

/// <summary>
/// Unlike the job record, CompletedAtUtc is not nullable here. DatabaseBytes and StorageBytes are
/// separate long counts rather than one total.
/// </summary>
public sealed record RestorePointDto(
    [property: System.Text.Json.Serialization.JsonPropertyName("backupId")] string BackupId,
    [property: System.Text.Json.Serialization.JsonPropertyName("completedAtUtc")] DateTimeOffset CompletedAtUtc,
    [property: System.Text.Json.Serialization.JsonPropertyName("release")] string Release,
    [property: System.Text.Json.Serialization.JsonPropertyName("alembic")] string Alembic,
    [property: System.Text.Json.Serialization.JsonPropertyName("databaseBytes")] long DatabaseBytes,
    [property: System.Text.Json.Serialization.JsonPropertyName("storageBytes")] long StorageBytes,
    [property: System.Text.Json.Serialization.JsonPropertyName("integrity")] string Integrity);

/// <summary>
/// OneTimeSensitive is only a flag carried alongside the full Content string. Nothing in this
/// record enforces it.
/// </summary>
public sealed record RecoveryMaterialDto(
    [property: System.Text.Json.Serialization.JsonPropertyName("fileName")] string FileName,
    [property: System.Text.Json.Serialization.JsonPropertyName("content")] string Content,
    [property: System.Text.Json.Serialization.JsonPropertyName("oneTimeSensitive")] bool OneTimeSensitive);
