using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Aao;

/// <summary>
/// Contract type for aao summary dto used by the Shared contract layer.
/// </summary>
/// <param name="AaoId">Value used for aao id.</param>
/// <param name="Name">Value used for name.</param>
/// <param name="Description">Value used for description.</param>
/// <param name="CurrentActiveVersionId">Value used for current active version id.</param>
/// <param name="IsActive">Value used for is active.</param>
public sealed record AaoSummaryDto(
    [property: JsonPropertyName("aao_id")] Guid AaoId,
    string Name,
    string Description,
    [property: JsonPropertyName("current_active_version_id")] Guid? CurrentActiveVersionId,
    [property: JsonPropertyName("is_active")] bool IsActive = true,
    [property: JsonPropertyName("ortswehr_id")] int? OrganizationId = null,
    [property: JsonPropertyName("context_status")] string? ContextStatus = null,
    [property: JsonPropertyName("context_version_number")] int? ContextVersionNumber = null)
{
    /// <summary>
    /// Gets the value for display text.
    /// </summary>
    public string DisplayText => $"{Name}{(ContextVersionNumber is { } version ? $" · V{version}" : "")} · {ContextStatus ?? (IsActive ? "AKTIV" : "INAKTIV")}";
}
/// <summary>
/// Contract type for aao catalog item dto used by the Shared contract layer.
/// </summary>
/// <param name="Id">Value used for id.</param>
/// <param name="Name">Value used for name.</param>
/// <param name="Code">Value used for code.</param>
/// <param name="Category">Value used for category.</param>
/// <param name="Type">Value used for type.</param>
public sealed record AaoCatalogItemDto(Guid Id, string Name, string? Code = null, string? Category = null, string? Type = null);
