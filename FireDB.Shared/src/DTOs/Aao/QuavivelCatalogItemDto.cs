/*
 * Catalog entry with a display name and an active flag, both written under snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Aao;

public sealed record QuavivelCatalogItemDto(
    Guid Id,
    string Code,
    [property: JsonPropertyName("display_name")] string DisplayName,
    string Category,
    [property: JsonPropertyName("is_active")] bool IsActive);
