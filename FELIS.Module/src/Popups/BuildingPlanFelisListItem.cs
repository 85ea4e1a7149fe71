/*
 * Flattens a building plan summary DTO into one list row of display strings, with a joined address
 * and a type, status and version line.
 */
using FireDB.Shared.DTOs.BuildingPlans;

namespace FELIS.Module.Popups;

public sealed class BuildingPlanFelisListItem
{
	public string BuildingPlanId { get; init; } = string.Empty;

	public string Title { get; init; } = string.Empty;

	public string AddressText { get; init; } = string.Empty;

	public string MetaText { get; init; } = string.Empty;

	public string CurrentVersionId { get; init; } = string.Empty;

	public static BuildingPlanFelisListItem FromDto(BuildingPlanSummaryDto dto)
	{
		var structuralAddress = string.Join(
			" ",
			new[] { dto.Street, dto.HouseNumber }.Where(x => !string.IsNullOrWhiteSpace(x)));

		var cityAddress = string.Join(
			" ",
			new[] { dto.PostalCode, dto.City }.Where(x => !string.IsNullOrWhiteSpace(x)));

		// Blank parts are dropped at each level, so "Main", no number, "123", "X" gives "Main, 123
		// X"; all blank gives an empty string.
		var addressText = string.Join(
			", ",
			new[] { structuralAddress, cityAddress }.Where(x => !string.IsNullOrWhiteSpace(x)));

		// A missing version number shows as "-".
		return new BuildingPlanFelisListItem
		{
			BuildingPlanId = dto.BuildingPlanId,
			Title = dto.Title,
			AddressText = addressText,
			MetaText = $"{dto.PlanType} | {dto.Status} | Version {dto.CurrentVersionNumber?.ToString() ?? "-"}",
			CurrentVersionId = dto.CurrentVersionId ?? string.Empty
		};
	}
}
