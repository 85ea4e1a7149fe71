/*
 * Carries the UID of one RFID scan. The property is init-only, so it is fixed once the object is
 * created.
 */
namespace FireDB.Models;

public sealed class RfidScanEvent
{
    public string Uid { get; init; } = "";
}
