/*
 * Fetches shift availability for the given members within three seconds, returning an empty list
 * on timeout or any error, but still throwing if the caller's own token was cancelled.
 */
using FireDB.Services.ShiftPlanning;

namespace FireDB.Views;

internal static class ShiftIntegrationHints
{
    public static async Task<IReadOnlyList<Shared.ShiftPlanning.ShiftAvailability>> Load(IShiftPlanningApiClient api, IEnumerable<Guid> members, bool own, CancellationToken ct)
    {
        using var optional = CancellationTokenSource.CreateLinkedTokenSource(ct);
        optional.CancelAfter(TimeSpan.FromSeconds(3));
        // The timeout cancels only the linked token, so the caller's token stays uncancelled and
        // that cancellation falls through to the empty-list catch.
        try { return await api.GetAvailabilityAsync(members, own, optional.Token); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return Array.Empty<Shared.ShiftPlanning.ShiftAvailability>(); }
    }
}
