/*
 * Request body naming one vehicle by id; it is an empty string unless set.
 */
namespace FireDB.Shared.DTOs.Device
{
    /// <summary>
    /// Disponent
    /// </summary>
    public sealed class FireBuddyAssignVehicleRequestDto
    {
        public string FahrzeugId { get; init; } = string.Empty;
    }
}
