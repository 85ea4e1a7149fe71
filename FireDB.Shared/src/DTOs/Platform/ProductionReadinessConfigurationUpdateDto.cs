/*
 * Holds one production readiness configuration update as an immutable record: an expected
 * revision, a state key, owner roles, recovery targets, confirmation flags with a note, and three
 * free-form sections. Units differ between the targets: RpoMinutes counts minutes while RtoHours
 * counts hours. Renaming a C# parameter leaves the wire format unchanged because the attributes
 * pin every JSON name.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// The three Dictionary&lt;string, object&gt; sections accept any keys; System.Text.Json
/// deserializes their values as JsonElement, so readers must inspect them rather than cast to typed
/// objects.
/// </summary>
public sealed record ProductionReadinessConfigurationUpdateDto(
    [property: JsonPropertyName("expectedRevision")] long ExpectedRevision,
    [property: JsonPropertyName("primaryStateKey")] string PrimaryStateKey,
    [property: JsonPropertyName("monitoringOwnerRole")] string MonitoringOwnerRole,
    [property: JsonPropertyName("backupOwnerRole")] string BackupOwnerRole,
    [property: JsonPropertyName("rpoMinutes")] int RpoMinutes,
    [property: JsonPropertyName("rtoHours")] int RtoHours,
    [property: JsonPropertyName("rpoRtoOwnerConfirmed")] bool RpoRtoOwnerConfirmed,
    [property: JsonPropertyName("recoveryCustodyConfirmed")] bool RecoveryCustodyConfirmed,
    [property: JsonPropertyName("recoveryCustodyNote")] string RecoveryCustodyNote,
    [property: JsonPropertyName("alertDeliveryConfirmed")] bool AlertDeliveryConfirmed,
    [property: JsonPropertyName("recoveryAlertConfirmed")] bool RecoveryAlertConfirmed,
    [property: JsonPropertyName("localBackupRestoreConfirmed")] bool LocalBackupRestoreConfirmed,
    [property: JsonPropertyName("devDisposition")] Dictionary<string, object> DevDisposition,
    [property: JsonPropertyName("dsfaScreening")] Dictionary<string, object> DsfaScreening,
    [property: JsonPropertyName("secretCutoverPlan")] Dictionary<string, object> SecretCutoverPlan);
