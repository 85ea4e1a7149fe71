/*
 * Signals subscribers through one static event when exclusive RFID listening begins (true) or ends
 * (false).
 */
namespace FireDB;

public static class RfidListenCoordinator
{
    /// <summary>
    /// Raised with a null sender, and silently skipped when nobody is subscribed.
    /// </summary>
    public static event EventHandler<bool>? ExclusiveChanged;

    public static void BeginExclusive()
    {
        ExclusiveChanged?.Invoke(null, true);
    }

    public static void EndExclusive()
    {
        ExclusiveChanged?.Invoke(null, false);
    }
}
