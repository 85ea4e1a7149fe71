using FireDB.Models;

namespace FireDB.Views;

public partial class View_Brandschutzerziehung : ContentView
{
// The Unterlagen overlay's handlers: they work on that overlay's state (UnterlagenOverlayState, in .OverlayState).
private sealed partial class UnterlagenOverlayState
{
    internal async void OnCreateOrUpdate(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(typ.Text) || string.IsNullOrWhiteSpace(name.Text))
        {
            await _mainPage.DisplayAlert("Unterlagen", "Bitte Typ und Name eingeben.", "OK");
            return;
        }

        // A stock of zero is allowed when creating or editing, while movements below require a
        // count of at least one.
        if (!int.TryParse(bestand.Text, out var anzahl) || anzahl < 0)
        {
            await _mainPage.DisplayAlert("Unterlagen", "Bitte einen gültigen Lagerbestand eingeben.", "OK");
            return;
        }

        try
        {
            if (selectedItem is null)
            {
                await _store.CreateUnterlageAsync(new BrandschutzerziehungUnterlageCreateDto
                {
                    typ = typ.Text.Trim(),
                    name = name.Text.Trim(),
                    hersteller = string.IsNullOrWhiteSpace(hersteller.Text) ? null : hersteller.Text.Trim(),
                    anzahl = anzahl,
                    beschreibung = string.IsNullOrWhiteSpace(beschreibung.Text) ? null : beschreibung.Text.Trim(),
                });
            }
            else
            {
                await _store.UpdateUnterlageAsync(selectedItem.unterlage_id, new BrandschutzerziehungUnterlageUpdateDto
                {
                    typ = typ.Text.Trim(),
                    name = name.Text.Trim(),
                    hersteller = string.IsNullOrWhiteSpace(hersteller.Text) ? null : hersteller.Text.Trim(),
                    anzahl = anzahl,
                    beschreibung = string.IsNullOrWhiteSpace(beschreibung.Text) ? null : beschreibung.Text.Trim(),
                });
            }

            // Reload both lists after create or update so the stock figures shown match the
            // server; the movement history is not reloaded here because no movement was booked.
            await LoadDataAsync();
            await LoadVeranstaltungenAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Unterlagen", ex.Message, "OK");
        }
    }

    internal async void OnDelete(object? sender, EventArgs e)
    {
        if (selectedItem is null)
        {
            return;
        }

        var confirmed = await _mainPage.DisplayAlert("Unterlagen", $"Unterlage '{selectedItem.name}' löschen?", "Löschen", "Abbrechen");
        if (!confirmed)
        {
            return;
        }

        try
        {
            // After deletion the selection may still point at the removed entry until the reloaded
            // list replaces it.
            await _store.DeleteUnterlageAsync(selectedItem.unterlage_id);
            await LoadDataAsync();
            await LoadVeranstaltungenAsync();
            await LoadMovementHistoryAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Unterlagen", ex.Message, "OK");
        }
    }

    internal async void OnAssignToEvent(object? sender, EventArgs e)
    {
        await CreateMovementAsync("Veranstaltung", zuordnungAnzahl);
    }

    internal async void OnMarkConsumed(object? sender, EventArgs e)
    {
        await CreateMovementAsync("Eigenverbrauch", bestandsAnzahl);
    }

    internal async void OnRefill(object? sender, EventArgs e)
    {
        await CreateMovementAsync("Auffuellen", bestandsAnzahl);
    }

    /// <summary>
    /// Own use and refill share one count entry, while event assignment reads its own entry, so the
    /// caller passes which entry to parse.
    /// </summary>
    private async Task CreateMovementAsync(string movementType, Entry countEntry)
    {
        if (selectedItem is null)
        {
            await _mainPage.DisplayAlert("Unterlagen", "Bitte eine Unterlage auswählen.", "OK");
            return;
        }

        if (movementType == "Veranstaltung" && selectedEvent is null)
        {
            await _mainPage.DisplayAlert("Unterlagen", "Bitte eine Veranstaltung auswählen.", "OK");
            return;
        }

        // Zero and negative counts are rejected, so the direction of a movement comes only from
        // its type, never from the sign of the number.
        if (!int.TryParse(countEntry.Text, out var count) || count <= 0)
        {
            await _mainPage.DisplayAlert("Unterlagen", "Bitte eine gültige Anzahl eingeben.", "OK");
            return;
        }

        try
        {
            await _store.CreateUnterlageBewegungAsync(new BrandschutzerziehungUnterlageBewegungCreateDto
            {
                unterlage_id = selectedItem.unterlage_id,
                veranstaltung_id = movementType == "Veranstaltung"
                    ? selectedEvent?.veranstaltung_id
                    : null,
                bewegung_typ = movementType,
                anzahl = count,
            });
            await LoadDataAsync();
            await LoadVeranstaltungenAsync();
            await LoadMovementHistoryAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Unterlagen", ex.Message, "OK");
        }
    }

    internal void OnVeranstaltungSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // An empty selection yields null, which disables the assign button again.
        selectedEvent = e.CurrentSelection.OfType<BrandschutzerziehungVeranstaltungReadDto>().FirstOrDefault();
        // The assign button is enabled only when both a material and an event are selected; this
        // is rechecked on each event selection change.
        assign.IsEnabled = selectedItem is not null && selectedEvent is not null;
    }

#if SECOND_COPY
    private void OnAttendanceChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateAttendanceSummary();
    }
#endif

    internal void OnNew(object? sender, EventArgs e)
    {
        // Clearing the list selection before the form makes the next save create a new entry
        // instead of updating the old one.
        itemList.SelectedItem = null;
        ClearForm();
    }
}
}
