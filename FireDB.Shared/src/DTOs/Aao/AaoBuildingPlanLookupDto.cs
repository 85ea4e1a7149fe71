/*
 * Carries a building plan lookup entry as JSON, with Id written under buildingPlanId.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Aao;

public sealed record AaoBuildingPlanLookupDto(
    [property: JsonPropertyName("buildingPlanId")] Guid Id,
    string Title,
    [property: JsonPropertyName("objectName")] string ObjectName,
    string Status);
