/*
 * Builds a CardAssignBoard for flasche items. The pool comes from FlPool, loaded with force: true
 * each time the board loads, and the slots come from AssignedReader. Assign and return are PATCH
 * requests to flasche/{id}, and the board's events are wired to UiSync's Fl events.
 */
using System.Net.Http.Json;
using Microsoft.Maui.Controls;

internal static class FlCardsBoard
{
    public static CardAssignBoard Create(string fahrzeugId, int slotCount)
    {
        // Assign and return hit the same resource and differ only in the fahrzeug value sent: the
        // board's id, or the string pool.
        return new CardAssignBoard(
            fahrzeugId: fahrzeugId,
            slotCount: slotCount,
            globalPool: FlPool.Available,
            ensurePoolLoadedAsync: () => FlPool.LoadAsync(force: true),
            globalRemove: id => FlPool.RemoveFromPool(id),
            globalAddBack: it => FlPool.AddBackToPool(it),
            getAssignedAsync: fzg => AssignedReader.GetAssignedFlascheAsync(fzg),
            patchAssignToFahrzeugAsync: (id, fzg) =>
                HttpCommon.Http.PatchAsJsonAsync($"flasche/{id}", new { fahrzeug = fzg }),
            patchReturnToPoolAsync: id =>
                HttpCommon.Http.PatchAsJsonAsync($"flasche/{id}", new { fahrzeug = "pool" }),
            raiseAssigned: id => UiSync.RaiseFlAssigned(id),
            raiseReturned: id => UiSync.RaiseFlReturned(id),
            subscribeAssigned: h => UiSync.FlAssigned += h,
            unsubscribeAssigned: h => UiSync.FlAssigned -= h,
            subscribeReturned: h => UiSync.FlReturned += h,
            unsubscribeReturned: h => UiSync.FlReturned -= h,
            cardIconFile: "card_pa_flasche.png"
        );
    }
}
