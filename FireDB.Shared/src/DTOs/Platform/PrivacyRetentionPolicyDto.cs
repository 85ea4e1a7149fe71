/*
 * Holds one privacy retention policy as exchanged in JSON, with explicit camelCase property names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// The policy settings stay untyped JSON elements keyed by name; the Values map itself may be null.
/// </summary>
public sealed record PrivacyRetentionPolicyDto(
    [property: JsonPropertyName("policyKey")] string PolicyKey,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("sourceKind")] string SourceKind,
    [property: JsonPropertyName("values")] Dictionary<string, JsonElement>? Values,
    [property: JsonPropertyName("ownerReviewState")] string OwnerReviewState);
