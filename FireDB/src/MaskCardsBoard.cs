/*
 * Builds a CardAssignBoard for pamaske items. The pool comes from MaskPool, loaded with force:
 * true each time the board loads, and the slots come from AssignedReader. Assign and return are
 * PATCH requests to pamaske/{id}, and the board's events are wired to UiSync's Mask events.
 */
using System.Net.Http.Json;
using Microsoft.Maui.Controls;

internal static class MaskCardsBoard
{
    public static CardAssignBoard Create(string fahrzeugId, int slotCount)
    {
        // Both requests use the same resource and differ only in the fahrzeug value sent: the
        // board's id, or the string pool.
        return new CardAssignBoard(
            fahrzeugId: fahrzeugId,
            slotCount: slotCount,
            globalPool: MaskPool.Available,
            ensurePoolLoadedAsync: () => MaskPool.LoadAsync(force: true),
            globalRemove: id => MaskPool.RemoveFromPool(id),
            globalAddBack: it => MaskPool.AddBackToPool(it),
            getAssignedAsync: fzg => AssignedReader.GetAssignedMaskAsync(fzg),
            patchAssignToFahrzeugAsync: (id, fzg) =>
                HttpCommon.Http.PatchAsJsonAsync($"pamaske/{id}", new { fahrzeug = fzg }),
            patchReturnToPoolAsync: id =>
                HttpCommon.Http.PatchAsJsonAsync($"pamaske/{id}", new { fahrzeug = "pool" }),
            raiseAssigned: id => UiSync.RaiseMaskAssigned(id),
            raiseReturned: id => UiSync.RaiseMaskReturned(id),
            subscribeAssigned: h => UiSync.MaskAssigned += h,
            unsubscribeAssigned: h => UiSync.MaskAssigned -= h,
            subscribeReturned: h => UiSync.MaskReturned += h,
            unsubscribeReturned: h => UiSync.MaskReturned -= h,
            cardIconFile: "card_pa_maske.png"
        );
    }
}
