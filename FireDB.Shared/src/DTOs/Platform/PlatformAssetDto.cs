/*
 * Carries one branding asset's metadata as JSON between components, with each positional property
 * serialized under the fixed camelCase name given by its JsonPropertyName attribute.
 */
namespace FireDB.Shared.DTOs.Platform;

using System.Text.Json.Serialization;

/// <summary>
/// SizeBytes is a long while Width and Height are ints, so byte sizes beyond the int range fit but
/// pixel dimensions cannot. Revision and UpdatedBy belong to this asset alone.
/// </summary>
public sealed record PlatformAssetDto(
    [property: JsonPropertyName("assetId")]
    string AssetId,
    [property: JsonPropertyName("assetType")]
    string AssetType,
    [property: JsonPropertyName("originalFileName")]
    string OriginalFileName,
    [property: JsonPropertyName("contentType")]
    string ContentType,
    [property: JsonPropertyName("sizeBytes")]
    long SizeBytes,
    [property: JsonPropertyName("width")]
    int Width,
    [property: JsonPropertyName("height")]
    int Height,
    [property: JsonPropertyName("sha256")]
    string Sha256,
    [property: JsonPropertyName("revision")]
    long Revision,
    [property: JsonPropertyName("createdAtUtc")]
    DateTimeOffset CreatedAtUtc,
    [property: JsonPropertyName("updatedAtUtc")]
    DateTimeOffset UpdatedAtUtc,
    [property: JsonPropertyName("updatedBy")]
    string UpdatedBy,
    [property: JsonPropertyName("downloadUrl")]
    string DownloadUrl);
