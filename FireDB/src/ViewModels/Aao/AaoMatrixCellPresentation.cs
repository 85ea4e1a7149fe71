/*
 * Holds immutable display data for one matrix cell and derives the visible vehicle text, a marker
 * and a screen-reader label from it.
 */
using Microsoft.Maui.Controls;

using FireDB.Shared.DTOs.Vehicle;

namespace FireDB.ViewModels.Aao;

public sealed record AaoMatrixCellPresentation(
    Guid PositionId,
    int Order,
    string PlannedVehicle,
    string EffectiveVehicle,
    string VehicleClearName,
    ImageSource VehicleImage,
    string Strength,
    string Qualifications,
    VehicleOperationalAvailabilityDto Availability,
    string OperationalFlags,
    string TraceText)
{
    /// <summary>
    /// Order 2 with EffectiveVehicle "HLF" gives "2. HLF".
    /// </summary>
    public string VehicleText => $"{Order}. {EffectiveVehicle}";
    /// <summary>
    /// A cell whose effective vehicle is "KEIN ERSATZ" shows that text instead of its operational
    /// flags.
    /// </summary>
    public string Marker => EffectiveVehicle == "KEIN ERSATZ" ? "KEIN ERSATZ" : OperationalFlags;
    public string AccessibleLabel => $"Position {Order}, Fahrzeug {EffectiveVehicle}, {Strength}, {Qualifications}, {Marker}";
}
