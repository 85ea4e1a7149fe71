/*
 * Carries the fields a client sends to change a privacy retention policy.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// The flags and RetentionValue are non-nullable, so an omitted JSON property deserializes as false
/// or 0, which is indistinguishable from an explicit value, while the string fields may arrive
/// null.
/// </summary>
public sealed record PrivacyRetentionPolicyUpdateDto(
    [property: JsonPropertyName("policyKey")] string? PolicyKey,
    [property: JsonPropertyName("retentionValue")] int RetentionValue,
    [property: JsonPropertyName("retentionUnit")] string? RetentionUnit,
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("automaticPurge")] bool AutomaticPurge,
    [property: JsonPropertyName("manualApprovalRequired")] bool ManualApprovalRequired,
    [property: JsonPropertyName("legalHoldRespected")] bool LegalHoldRespected,
    [property: JsonPropertyName("source")] string? Source,
    [property: JsonPropertyName("ownerReviewState")] string? OwnerReviewState);
