/*
 * Handles the two row buttons for a document movement: undoing its assignment or confirming how
 * many copies were actually used. Each button reads the movement from its BindingContext when
 * clicked. Confirming asks for a count and checks it before sending it to the store. Undoing asks
 * for confirmation, then deletes the movement. After either store call succeeds, stock, events and
 * movements are reloaded in that order.
 */
using FireDB.Client;
using FireDB.Models;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace FireDB.Views;

public partial class View_Brandschutzerziehung : ContentView
{
// The Unterlagen overlay's handlers: they work on that overlay's state (UnterlagenOverlayState, in .OverlayState).
private sealed partial class UnterlagenOverlayState
{
    /// <summary>
    /// The handlers read BindingContext at click time, so a button whose row is rebound acts on its
    /// current movement.
    /// </summary>
    private void WireUnterlageBewegungButtons(Button undo, Button confirm)
    {
        undo.Clicked += async (_, e) =>
        {
            if (e == null) return;
            if (undo.BindingContext is BrandschutzerziehungUnterlageVeranstaltungDto movement)
            {
                await UndoUnterlageBewegungAsync(movement);
            }
        };

        confirm.Clicked += async (_, _) =>
        {
            if (confirm.BindingContext is BrandschutzerziehungUnterlageVeranstaltungDto movement)
            {
                await ConfirmVerbrauchAsync(movement);
            }
        };
    }

    private async Task ConfirmVerbrauchAsync(BrandschutzerziehungUnterlageVeranstaltungDto movement)
    {
        string input = await _mainPage.DisplayPromptAsync(
            "Tatsächlicher Verbrauch",
            "Tatsächliche Anzahl",
            "Bestätigen",
            "Abbrechen",
            keyboard: Keyboard.Numeric,
            initialValue: movement.anzahl.ToString());

        // DisplayPromptAsync returns null when the user cancels, so nothing is sent.
        if (input == null) return;

        // The actual count may not exceed the assigned count: with anzahl 5, "3" is accepted,
        // while "7", "-1" or "abc" show the range alert.
        if (!int.TryParse(input, out int actual) || actual < 0 || actual > movement.anzahl)
        {
            await _mainPage.DisplayAlert("Tatsächlicher Verbrauch", $"Bitte eine Anzahl zwischen 0 und {movement.anzahl} eingeben.", "OK");
            return;
        }

        try
        {
            await _store.ConfirmUnterlageVerbrauchAsync(movement.bewegung_id, new BrandschutzerziehungUnterlageVerbrauchConfirmDto
            {
                tatsaechliche_anzahl = actual
            });
            // These reloads run only if the confirm call did not throw; on an exception only its
            // message is shown.
            await LoadUnterlagenBestandAsync();
            await LoadVeranstaltungenAsync();
            await LoadUnterlagenBewegungenAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Tatsächlicher Verbrauch", ex.Message, "OK");
        }
    }

    private async Task UndoUnterlageBewegungAsync(BrandschutzerziehungUnterlageVeranstaltungDto movement)
    {
        bool confirm = await _mainPage.DisplayAlert(
            "Unterlagen",
            $"Zuordnung '{movement.AnzeigeText}' rückgängig machen?",
            "Rückgängig",
            "Abbrechen");

        if (!confirm) return;

        try
        {
            // Any failure here skips all three reloads, so the lists keep their previous content.
            await _store.DeleteUnterlageBewegungAsync(movement.bewegung_id);
            await LoadUnterlagenBestandAsync();
            await LoadVeranstaltungenAsync();
            await LoadUnterlagenBewegungenAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Unterlagen", ex.Message, "OK");
        }
    }
}
}
