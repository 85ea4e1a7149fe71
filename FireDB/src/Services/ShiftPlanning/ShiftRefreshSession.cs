namespace FireDB.Services.ShiftPlanning;

/// <summary>
/// The shift planner's shared freshness state. While a planner window is attached, writes are
/// allowed only after its change feed has been revalidated; every successful write signals
/// MutationCompleted, and the planner passes the read models a change touched to Invalidated.
/// </summary>
public static class ShiftRefreshSession
{
    private static bool attached, revalidated;

    public static event Action? FreshnessChanged;
    public static event Action<IReadOnlyList<string>>? Invalidated;
    public static event Action? MutationCompleted;

    public static bool Attached { get => attached; set { attached = value; FreshnessChanged?.Invoke(); } }
    public static bool Revalidated { get => revalidated; set { revalidated = value; FreshnessChanged?.Invoke(); } }
    public static bool Writable => !attached || revalidated;

    public static void RequireWritable()
    {
        if (!Writable) throw new InvalidOperationException("Schichtplanung noch nicht aktuell; Schreiben ist gesperrt.");
    }

    public static void Changed() => MutationCompleted?.Invoke();

    public static void Invalidate(IReadOnlyList<string> models) => Invalidated?.Invoke(models);
}
