/*
 * Builds a CardAssignBoard for pa_geraet items. The pool comes from PaPool, loaded with force:
 * true each time the board loads, and the slots come from AssignedReader. Assign and return are
 * PATCH requests to pa_geraet/{id}, and the board's events are wired to UiSync's Pa events.
 */
using System.Net.Http.Json;
using Microsoft.Maui.Controls;

internal static class PaCardsBoard
{
    public static CardAssignBoard Create(string fahrzeugId, int slotCount)
    {
        // Assign and return hit one resource and differ only in the fahrzeug value sent: the
        // board's id, or the string pool.
        return new CardAssignBoard(
            fahrzeugId: fahrzeugId,
            slotCount: slotCount,
            globalPool: PaPool.Available,
            ensurePoolLoadedAsync: () => PaPool.LoadAsync(force: true),
            globalRemove: id => PaPool.RemoveFromPool(id),
            globalAddBack: it => PaPool.AddBackToPool(it),
            getAssignedAsync: fzg => AssignedReader.GetAssignedPaAsync(fzg),
            patchAssignToFahrzeugAsync: (id, fzg) =>
                HttpCommon.Http.PatchAsJsonAsync($"pa_geraet/{id}", new { fahrzeug = fzg }),
            patchReturnToPoolAsync: id =>
                HttpCommon.Http.PatchAsJsonAsync($"pa_geraet/{id}", new { fahrzeug = "pool" }),
            raiseAssigned: id => UiSync.RaisePaAssigned(id),
            raiseReturned: id => UiSync.RaisePaReturned(id),
            subscribeAssigned: h => UiSync.PaAssigned += h,
            unsubscribeAssigned: h => UiSync.PaAssigned -= h,
            subscribeReturned: h => UiSync.PaReturned += h,
            unsubscribeReturned: h => UiSync.PaReturned -= h,
            cardIconFile: "card_pa_geraet.png"
        );
    }
}
