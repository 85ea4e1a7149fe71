/*
 * Turns AAO matrix DTOs into flat display records, each a row with one cell per vehicle position.
 * Planned rows come from loosely typed JSON dictionaries with German fallback texts, and effective
 * rows come from a resolved matrix item. Both paths sort their positions and look up vehicle
 * summaries by id in a dictionary the caller supplies. When an id has no entry there, the label
 * falls back to a shortened id. The shared helpers Vehicle, VehicleLabel, Short and Text serve
 * both paths.
 */
using FireDB.Shared.DTOs.Aao;
using System.Text.Json;
using FireDB.Shared.DTOs.Fahrzeug; using Microsoft.Maui.Controls;
using FireDB.Shared.DTOs.Vehicle;

namespace FireDB.ViewModels.Aao;

public sealed record AaoMatrixRowPresentation(
    Guid RuleId, Guid SchadenartId, Guid ZeitraumId, Guid ScopeId,
    string DamageText, string CategoryText, string TimeText, string ScopeText, string ScopeType,
    string RuleText, bool IsDraft, bool IsSpecialScope, IReadOnlyList<AaoMatrixCellPresentation> Cells)
{
    /// <summary>
    /// Joins the row texts with each cell's planned vehicle, effective vehicle and qualifications,
    /// separated by spaces. Empty parts leave doubled spaces in the result.
    /// </summary>
    public string SearchText => $"{DamageText} {CategoryText} {TimeText} {ScopeText} {string.Join(" ", Cells.Select(x => $"{x.PlannedVehicle} {x.EffectiveVehicle} {x.Qualifications}"))}";

    public static AaoMatrixRowPresentation From(AaoMatrixRowDto row, IReadOnlyDictionary<Guid, FahrzeugSummaryDto> vehicles)
    {
        // Uses JsonElement.ToString, so numbers and other value kinds are accepted here. The Text
        // helper at the end returns null for anything but a string.
        static string Text(Dictionary<string, JsonElement> data, string key, string fallback) => data.TryGetValue(key, out var value) ? value.ToString() : fallback;
        // The scope name falls back to the scope type, and then to "Default".
        var scopeText = Text(row.Scope, "name", Text(row.Scope, "type", "Default"));
        var scopeType = Text(row.Scope, "type", "Default");
        // IsDraft is always false. IsSpecialScope is set for any type other than exactly
        // "Default", compared ordinally and case-sensitively. A code "B2" and name "Brand" give
        // "B2 – Brand".
        return new(row.RuleId, row.SchadenartId, row.ZeitraumId, row.ScopeId,
            Text(row.Damage, "code", "–") + " – " + Text(row.Damage, "name", ""),
            Text(row.Damage, "category", "Ohne Kategorie"), Text(row.Time, "name", Text(row.Time, "start", "Ganztägig")),
            scopeText, scopeType, row.MergeStrategy, false, !string.Equals(scopeType, "Default", StringComparison.Ordinal),
            [.. row.Positions.OrderBy(x => x.SortOrder).Select(x => CreatePlanCell(x, vehicles))]);
    }

    private static AaoMatrixCellPresentation CreatePlanCell(AaoMatrixPositionDto position, IReadOnlyDictionary<Guid, FahrzeugSummaryDto> vehicles)
    {
        // This is null when the position has no vehicle id or the id is not in the dictionary.
        var vehicle = position.FahrzeugId is Guid id && vehicles.TryGetValue(id, out var summary) ? summary : null;
        // The label is chosen in this order: Kennung, then VehicleName, then the shortened id.
        // With no id at all, Short yields "KEIN ERSATZ".
        var plan = vehicle?.Kennung ?? position.VehicleName ?? Short(position.FahrzeugId);
        var type = !string.IsNullOrWhiteSpace(vehicle?.Klarname) ? vehicle.Klarname : vehicle?.Fahrzeugart ?? "";
        // An image path is built whenever an id exists, even when the summary is missing. It
        // always points at image 1.
        var image = position.FahrzeugId is Guid imageId
            ? HttpCommon.AuthenticatedImage($"fahrzeug/{Uri.EscapeDataString(imageId.ToString())}/bilder/1")
            : null;
        // The plan label fills both the planned and the effective column, and availability is
        // null. "Add" shows nothing, "Replace" shows ERSETZT and "Remove" shows ENTFÄLLT. Any
        // other action is shown unchanged.
        return new(position.PositionId, position.SortOrder, plan, plan, type ?? "", image,
            Strength(position.Strength), Qualifications(position.QualificationRequirements), null,
            position.MergeAction == "Add" ? "" : position.MergeAction == "Replace" ? "ERSETZT" : position.MergeAction == "Remove" ? "ENTFÄLLT" : position.MergeAction,
            position.TargetLineageId is null ? "" : "Ziel " + Short(position.TargetLineageId));
    }

    public static AaoMatrixRowPresentation From(AaoEffectiveMatrixItemDto item, bool historical, IReadOnlyDictionary<Guid, FahrzeugSummaryDto> vehicles)
    {
        var resolution = item.Resolution;
        // The name of the matched time profile wins. Otherwise a historical view shows the
        // effective timestamp in the general short format, and the current view shows "Aktuell".
        var time = resolution.MatchedTimeProfile?.TryGetValue("name", out var name) == true ? name.GetString() ?? "Zeitraum"
            : historical ? $"Historisch · {resolution.EffectiveTimestamp:g}" : "Aktuell";
        // RuleId is always Guid.Empty here. ZeitraumId is the profile "id" only when it parses as
        // a Guid, and otherwise Guid.Empty.
        return new(Guid.Empty, item.SchadenartId,
            resolution.MatchedTimeProfile?.TryGetValue("id", out var id) == true && Guid.TryParse(id.GetString(), out var tid) ? tid : Guid.Empty,
            item.ScopeId, item.SchadenartCode + " – " + item.SchadenartName, item.SchadenartCategory ?? "",
            time, item.ScopeName, item.ScopeType, resolution.ResolutionStatus, false, item.ScopeType != "Default",
            [.. resolution.Positions.OrderBy(x => x.EffectiveOrder).Select(x => CreateEffectiveCell(x, vehicles))]);
    }

    private static AaoMatrixCellPresentation CreateEffectiveCell(AaoResolvedPositionDto position, IReadOnlyDictionary<Guid, FahrzeugSummaryDto> vehicles)
    {
        var planned = Vehicle(vehicles, position.PlannedVehicleId);
        var effectiveVehicle = Vehicle(vehicles, position.EffectiveVehicleId);
        // The effective vehicle falls back to the planned one, so the type text still shows when
        // no substitute summary is found.
        var effective = effectiveVehicle ?? planned;
        var type = !string.IsNullOrWhiteSpace(effective?.Klarname) ? effective.Klarname : effective?.Fahrzeugart ?? "";
        // The image prefers the effective id over the planned one.
        var image = (position.EffectiveVehicleId ?? position.PlannedVehicleId) is Guid id
            ? HttpCommon.AuthenticatedImage($"fahrzeug/{Uri.EscapeDataString(id.ToString())}/bilder/1")
            : null;
        // The trace codes are checked for AddVehicle below and joined with " · " for the last cell
        // field.
        var trace = position.OperationalTrace.Select(t => t.Code).ToArray();
        var availability = VehicleAvailabilityPresentationMapper.Map(position.OperationalAvailability);
        // Order matters here. An added vehicle is labelled ZUSATZ even when it has no effective
        // id. Only after that does a null effective id mean no replacement. A differing id means a
        // substitute, and only an unchanged vehicle shows its availability text. The requirements
        // read as in the plan cell: "n ×" only above a quantity of 1.
        var special = trace.Contains("AddVehicle") ? "ZUSATZ" : position.EffectiveVehicleId is null ? "KEIN ERSATZ" :
            (position.PlannedVehicleId != position.EffectiveVehicleId ? "ERSATZ für " + VehicleLabel(planned, position.PlannedVehicleId) : availability.Text);
        return new(Guid.Empty, position.EffectiveOrder, VehicleLabel(planned, position.PlannedVehicleId), VehicleLabel(effectiveVehicle, position.EffectiveVehicleId), type ?? "", image, position.Staerke?.DisplayValue ?? "",
            string.Join(" · ", position.QualificationRequirements.Select(q => q.Quantity > 1 ? $"{q.Quantity} × {q.DisplayName ?? q.RequirementType}" : q.DisplayName ?? q.RequirementType)),
            position.OperationalAvailability, special, string.Join(" · ", trace));
    }

    internal static FahrzeugSummaryDto? Vehicle(IReadOnlyDictionary<Guid, FahrzeugSummaryDto> source, Guid? id) =>
        id is Guid value && source.TryGetValue(value, out var summary) ? summary : null;

    internal static string VehicleLabel(FahrzeugSummaryDto? vehicle, Guid? id) =>
        string.IsNullOrWhiteSpace(vehicle?.Kennung) ? Short(id) : vehicle.Kennung;

    /// <summary>
    /// Takes the first eight hex digits of the "N" format in upper case, so 3f2a9c10-… becomes
    /// "3F2A9C10".
    /// </summary>
    private static string Short(Guid? id) => id?.ToString("N")[..8].ToUpperInvariant() ?? "KEIN ERSATZ";

    /// <summary>
    /// A missing dictionary gives "Stärke nicht hinterlegt", and a non-blank display_override is
    /// returned as it stands. Counts that are missing or not Int32 read as 0. With leader 1 and
    /// crew 8, LeaderCrewTotal gives "1/8/9". An unknown mode falls back to leader/sub/crew.
    /// </summary>
    private static string Strength(Dictionary<string, JsonElement>? value)
    {
        static int Number(Dictionary<string, JsonElement> data, string key) => data.TryGetValue(key, out var item) && item.TryGetInt32(out var number) ? number : 0;
        if (value is null) return "Stärke nicht hinterlegt";
        var display = Text(value, "display_override");
        if (!string.IsNullOrWhiteSpace(display)) return display;
        var leader = Number(value, "leader");
        var sub = Number(value, "subleader");
        var crew = Number(value, "crew");
        return Text(value, "display_mode") switch
        {
            "LeaderSubleader" => $"{leader}/{sub}",
            "LeaderCrew" => $"{leader}/{crew}",
            "LeaderSubleaderCrew" => $"{leader}/{sub}/{crew}",
            "LeaderCrewTotal" => $"{leader}/{crew}/{leader + crew}",
            _ => $"{leader}/{sub}/{crew}"
        };
    }

    /// <summary>
    /// A null or empty list gives "Keine Mindestqualifikation". For each entry, a missing or
    /// non-string name becomes "Qualifikation", and a missing quantity counts as 1. Quantity 2 with
    /// the name "Atemschutz" gives "2 × Atemschutz".
    /// </summary>
    private static string Qualifications(IReadOnlyList<Dictionary<string, JsonElement>>? values) =>
        values is null || values.Count == 0 ? "Keine Mindestqualifikation" :
        string.Join(" · ", values.Select(x =>
        {
            var name = x.TryGetValue("display_name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : "Qualifikation";
            var quantity = x.TryGetValue("quantity", out var q) && q.TryGetInt32(out var number) ? number : 1;
            return quantity > 1 ? $"{quantity} × {name}" : name;
        }));

    /// <summary>
    /// Returns null for a missing key or a non-string value. Because of this, a numeric
    /// display_override or display_mode is ignored in Strength.
    /// </summary>
    internal static string? Text(Dictionary<string, JsonElement> data, string key) =>
        data.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
