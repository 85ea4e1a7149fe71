namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// Status codes a vehicle tableau update carries in status_code.
/// </summary>
public static class VehicleStatusDto
{
    public const string Unknown = "unknown";
}
