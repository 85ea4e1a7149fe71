using FireDB.Services.ShiftPlanning;
using FireDB.Shared.DTOs.Fahrzeug;
using FireDB.Shared.ShiftPlanning;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using LayoutOptions = Microsoft.Maui.Controls.LayoutOptions;

namespace FireDB.Views;

public sealed partial class ShiftStaffingPlannerPage : ContentPage
{
    private void RenderGeneralStaffing()
    {
        var panel = new VerticalStackLayout { Spacing = 6 };
        panel.Add(new Label
        {
            Text = $"Mindestfunktionen · Schichttyp „{occurrence.ShiftTypeName}“",
            FontSize = 17,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#7C2D12")
        });
        // An empty requirement list shows a notice, and the optional staffing section is still
        // rendered below it.
        if (occurrence.RequiredRoles.Count == 0)
            panel.Add(new Label
            {
                Text = $"Für den Schichttyp „{occurrence.ShiftTypeName}“ sind keine Mindestfunktionen gespeichert.",
                TextColor = Color.FromArgb("#9A3412")
            });
        foreach (var requirement in
                 occurrence.RequiredRoles.OrderBy(x => x.SortOrder).ThenBy(x => x.DisplayName))
        {
            // Filled members are ordered by name, so slot numbers follow alphabetical order rather
            // than assignment order.
            var filled = desired.Where(x => x.Value.AssignmentRoleId == requirement.AssignmentRoleId)
                .OrderBy(x => MemberName(x.Value.MemberId)).ToList();
            for (var number = 1; number <= requirement.RequiredCount; number++)
            {
                // ElementAtOrDefault yields a default pair when fewer members fill this role than
                // required, so captured.Value is null for every open slot past the filled count.
                var captured = filled.ElementAtOrDefault(number - 1);
                var button = SmallButton(
                    $"{requirement.DisplayName} {number} · {(captured.Value is null ? "Offen" : MemberName(captured.Value.MemberId))}");
                StyleSlotButton(button, captured.Value is not null);
                button.AutomationId = $"Staffing_RequiredRole_{requirement.AssignmentRoleId}_{number}";
                // Copied because the lambda would otherwise capture the loop variable, which ends
                // one past RequiredCount.
                var slotNumber = number;
                button.Clicked += async (_, _) =>
                {
                    // In remove mode a filled slot is cleared; an open slot, or any slot outside
                    // remove mode, becomes the target for candidate selection instead.
                    if (removeMode && captured.Value is not null)
                    {
                        desired.Remove(captured.Key);
                        dirty = true;
                        RenderPositions();
                    }
                    else
                    {
                        removeMode = false;
                        candidateSlot = null;
                        generalTarget = (requirement.AssignmentRoleId, slotNumber);
                        candidateOffset = 0;
                        selectedLabel.Text = $"Mindestfunktion: {requirement.DisplayName} {slotNumber}";
                        await LoadCandidatesAsync();
                    }
                };
                panel.Add(button);
                if (captured.Value is not null)
                {
                    var qualification = new Label { Text = "Qualifikation wird geprüft …" };
                    qualification.AutomationId =
                        $"Qualification_Role_{requirement.AssignmentRoleId}_{captured.Value.MemberId}";
                    // The key has no shift position and no separate extra part, matching how
                    // role-only assignments are addressed elsewhere.
                    qualificationLabels[(null, requirement.AssignmentRoleId, null, captured.Value.MemberId)] =
                        qualification;
                    panel.Add(qualification);
                }
            }
        }
        panel.Add(new Label
        {
            Text = "Optionale Besetzung (ohne Funktion)", FontSize = 17, FontAttributes = FontAttributes.Bold
        });
        // Optional staff are entries with neither a role nor a position.
        foreach (var entry in desired.Where(x => !x.Value.AssignmentRoleId.HasValue && !x.Value.PositionId.HasValue)
                     .OrderBy(x => MemberName(x.Value.MemberId)).ToList())
        {
            var entryButton = SmallButton($"{MemberName(entry.Value.MemberId)} · optional · entfernen");
            entryButton.AutomationId = $"Staffing_Optional_{entry.Value.MemberId}";
            entryButton.Clicked += (_, _) =>
            {
                desired.Remove(entry.Key);
                dirty = true;
                RenderPositions();
            };
            panel.Add(entryButton);
        }
        positionList.Add(SurfaceCard(panel, "#FFF7ED", "#F4A261"));
    }
    private void CancelVehicleImage(Guid id)
    {
        // The token source is cancelled before it is disposed so a pending picture request
        // observes the cancellation.
        if (imageCache.Remove(id, out var cached)) { cached.Cancellation.Cancel(); cached.Cancellation.Dispose(); }
    }
    private void CancelImages()
    {
        // Raising the generation first makes loads already past their await drop their result even
        // though their cache entry is gone.
        imageGeneration++;
        foreach (var id in imageCache.Keys.ToArray()) CancelVehicleImage(id);
    }
    private async Task LoadVehicleImageAsync(FahrzeugSummaryDto vehicle, Image image, Label fallback)
    {
        var generation = imageGeneration;
        var id = Guid.Parse(vehicle.FahrzeugId);
        var reference = vehicle.BildUrl ?? $"fahrzeug/{vehicle.FahrzeugId}/bilder/1";
        try
        {
            // A cached load for the same vehicle but a different picture reference is cancelled
            // and dropped, so the old bytes can never be shown for the new reference.
            if (imageCache.TryGetValue(id, out var replaced) && replaced.Reference != reference) CancelVehicleImage(id);
            if (!imageCache.TryGetValue(id, out var cached))
            {
                var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                cached = (reference, cancellation, vehiclesApi.GetFahrzeugBildAsync(vehicle, cancellation.Token));
                imageCache[id] = cached;
            }
            var bytes = await cached.Task;
            // A load that was cancelled while its task still completed is treated as cancelled
            // rather than shown.
            cached.Cancellation.Token.ThrowIfCancellationRequested();
            // The generation check discards results started before the last CancelImages call, and
            // the vehicle must still be in the draft or the picture is skipped.
            if (bytes is null || bytes.Length == 0 || generation != imageGeneration || !draftVehicles.ContainsKey(id)) return;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Checked again on the main thread because the page may close, images may be
                // reset, or the cache entry may be replaced while the dispatch is queued.
                if (lifetime.IsCancellationRequested || generation != imageGeneration ||
                    !imageCache.TryGetValue(id, out var current) || current.Reference != reference)
                    return;
                // The factory builds a new stream over the same bytes each time the source is
                // read, so the image can be decoded more than once.
                image.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
                image.IsVisible = true; fallback.IsVisible = false;
            });
        }
        catch (OperationCanceledException) { }
        catch { }
    }
    private void ConfigureKeyboard()
    {
#if WINDOWS
        // Accelerators are added only once; a repeated handler attach would otherwise register
        // Escape and Ctrl+S twice.
        if (Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement element || element.KeyboardAccelerators.Count != 0) return;
        var escape = new Microsoft.UI.Xaml.Input.KeyboardAccelerator { Key = Windows.System.VirtualKey.Escape };
        escape.Invoked += (_, e) => { e.Handled = true; _ = CloseAsync(); }; element.KeyboardAccelerators.Add(escape);
        var save = new Microsoft.UI.Xaml.Input.KeyboardAccelerator
        { Key = Windows.System.VirtualKey.S, Modifiers = Windows.System.VirtualKeyModifiers.Control };
        // Ctrl+S is ignored while a save is running or the page is closing.
        save.Invoked += (_, e) => { e.Handled = true; if (!saving && !closing) _ = SaveAsync(); };
        element.KeyboardAccelerators.Add(save);
#endif
    }
    private async Task CloseAsync()
    {
        // The closing flag guards against a second close, and a close during a save is ignored
        // until the save finishes.
        if (closing || saving) return;
        closing = true;
        if (dirty)
        {
            var discard = await DisplayAlert("Ungespeicherte Änderungen", "Änderungen verwerfen?", "Verwerfen", "Weiter bearbeiten");
            // Access may change or the page may be torn down while the confirmation is open; the
            // page is then dismissed whatever the answer was.
            if (lifetime.IsCancellationRequested || !access.CanAccess("firedb.shiftplanning.manage"))
            {
                await DismissCoreAsync();
                return;
            }
            // Keeping the edits clears the flag so a later close attempt can ask again.
            if (!discard) { closing = false; return; }
        }
        await DismissCoreAsync();
    }
    private async Task DismissAsync()
    {
        if (closing) return;
        closing = true;
        await DismissCoreAsync();
    }

    private async Task DismissCoreAsync()
    {
        // Lifetime is cancelled before popping so pending picture and candidate work stops before
        // the page leaves the modal stack.
        lifetime.Cancel();
        // Popping only if the page is still on the modal stack keeps a repeated dismiss from
        // removing another page.
        if (Navigation.ModalStack.Contains(this)) await Navigation.PopModalAsync();
        ShiftRefreshSession.Changed();
    }
    /// <summary>
    /// Shown qualification and participation results are hidden before dismissing, since they were
    /// computed under the old access rights.
    /// </summary>
    private async void AccessChanged(object? sender, EventArgs e) => await MainThread.InvokeOnMainThreadAsync(async () =>
    {
        lifetime.Cancel();
        // Raising both generations makes candidate and preview responses already in flight discard
        // themselves.
        candidateGeneration++; previewGeneration++;
        candidateRequest?.Cancel(); previewRequest?.Cancel();
        candidateNames.Clear(); candidateSlot = null; memberList.Clear();
        foreach (var label in qualificationLabels.Values) StatusLabel(label, "hidden", "Bewertung ausgeblendet: Zugriffsrechte wurden aktualisiert.");
        qualificationLabels.Clear();
        foreach (var label in participationLabels.Values) StatusLabel(label, "hidden", "Bewertung ausgeblendet: Zugriffsrechte wurden aktualisiert.");
        participationLabels.Clear();
        positionList.Clear();
        await DismissAsync();
    });
    /// <summary>
    /// Returning true stops the platform from popping the page so the unsaved-changes prompt can
    /// run first.
    /// </summary>
    protected override bool OnBackButtonPressed() { _ = CloseAsync(); return true; }
    protected override void OnDisappearing()
    {
        access.Changed -= AccessChanged
            ;
        ShiftRefreshSession.FreshnessChanged -= FreshnessChanged;
        ShiftRefreshSession.Invalidated -= RefreshInvalidated;
        CancelImages();
        lifetime.Cancel();
        // The flag ensures Closed is raised at most once even if the page disappears repeatedly.
        if (!closedRaised) { closedRaised = true; Closed?.Invoke(this, EventArgs.Empty); }
        base.OnDisappearing();
    }
    private static Border PopupCard(View content)
    {
        var card = new Border
        {
            StrokeThickness = 0,
            Margin = 0,
            Padding = 0,
            Content = content,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        card.SetDynamicResource(BackgroundColorProperty, "CardBg");
        card.SetDynamicResource(Border.StrokeProperty, "CardStroke");
        return card;
    }
    private static Border SurfaceCard(View content, string background = "#FFFFFF", string stroke = "#CBD5E1") => new()
    {
        Padding = 12, Margin = 2, StrokeThickness = 1,
        BackgroundColor = Color.FromArgb(background),
        Stroke = new SolidColorBrush(Color.FromArgb(stroke)), Content = content
    };
    private static Border VehicleCard(View content) => SurfaceCard(content);
    private static void StyleSlotButton(Button button, bool filled)
    {
        button.BackgroundColor = Color.FromArgb(filled ? "#DCFCE7" : "#FFF3D6");
        button.TextColor = Color.FromArgb(filled ? "#14532D" : "#7C2D12");
        button.BorderColor = Color.FromArgb(filled ? "#86C99A" : "#F4A261");
        button.FontAttributes = FontAttributes.Bold;
    }
    private static void StyleCandidateButton(Button button, string status, string availability)
    {
        if (availability == "unavailable")
        {
            button.BackgroundColor = Color.FromArgb("#E2E8F0");
            button.TextColor = Color.FromArgb("#64748B"); button.BorderColor = Color.FromArgb("#CBD5E1");
            return;
        }
        var satisfied = status == "satisfied";
        button.BackgroundColor = Color.FromArgb(satisfied ? "#DCFCE7" : "#EAF4FB");
        button.TextColor = Color.FromArgb(satisfied ? "#14532D" : "#12304A");
        button.BorderColor = Color.FromArgb(satisfied ? "#86C99A" : "#7FB3DE");
    }
    private Button SmallButton(string text, string tone = "secondary")
    {
        var button = new Button
        {
            Text = text,
            Padding = new Thickness(12, 6), MinimumHeightRequest = 36,
            CornerRadius = 7, FontSize = 12, FontAttributes = FontAttributes.Bold,
            BorderWidth = 1, Margin = new Thickness(0, 0, 6, 4)
        };
        SemanticProperties.SetDescription(button, text);
        (button.BackgroundColor, button.TextColor, button.BorderColor) = tone switch
        {
            "primary" => (Color.FromArgb("#1D5D86"), Colors.White, Color.FromArgb("#164866")),
            "success" => (Color.FromArgb("#176B45"), Colors.White, Color.FromArgb("#0F5132")),
            "danger" => (Color.FromArgb("#FEE2E2"), Color.FromArgb("#991B1B"), Color.FromArgb("#FCA5A5")),
            _ => (Color.FromArgb("#E8EEF4"), Color.FromArgb("#172033"), Color.FromArgb("#B9C7D5"))
        };
        return button;
    }
    private DateTimeOffset Local(DateTimeOffset value)
    {
        // An unknown or invalid calendar time zone falls back to the machine's local time instead
        // of failing.
        try { return TimeZoneInfo.ConvertTime(value, ShiftParticipation.FindTimeZone(occurrence.CalendarTimeZone ?? "Europe/Berlin")); }
        catch (TimeZoneNotFoundException) { return value.ToLocalTime(); }
        catch (InvalidTimeZoneException) { return value.ToLocalTime(); }
    }
    /// <summary>
    /// A slot without its own participation bounds covers the whole shift.
    /// </summary>
    private ShiftTimeSegment ParticipationWindow(ShiftStaffingSlotWrite value) => new(
        value.ParticipationStartUtc ?? occurrence.StartsAtUtc, value.ParticipationEndUtc ?? occurrence.EndsAtUtc);
    private ShiftTimeSegment CandidateWindow() => new(candidateStart ?? occurrence.StartsAtUtc, candidateEnd ?? occurrence.EndsAtUtc);
    private string TimeText(ShiftTimeSegment value) => $"{Local(value.Start):dd.MM. HH:mm} → {Local(value.End):dd.MM. HH:mm}";
}
