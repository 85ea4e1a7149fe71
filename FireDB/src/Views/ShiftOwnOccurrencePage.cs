/*
 * Shows one shift occurrence of the current user as a full-screen page: a header with title, time
 * range and status, action buttons, and a card per assigned member with availability,
 * participation window and any confirmed replacement. All UTC times pass through the injected
 * local converter before formatting. Each action button first awaits Close and only then calls the
 * caller's callback. Close sets a guard flag, so repeated taps or back presses reach the pop at
 * most once.
 */
using FireDB.Shared.ShiftPlanning;

namespace FireDB.Views;

public sealed class ShiftOwnOccurrencePage : ContentPage
{
    private readonly ShiftOccurrenceDetail occurrence;
    private readonly Func<DateTimeOffset, DateTimeOffset> local;
    private readonly Func<Task> addAbsence;
    private readonly Func<ShiftAssignmentSummary, Task> selectReplacement;
    /// <summary>
    /// Set on the first Close call and never reset, so every later Close returns at once.
    /// </summary>
    private bool closing;

    public ShiftOwnOccurrencePage(
        ShiftOccurrenceDetail occurrence,
        Func<DateTimeOffset, DateTimeOffset> local,
        Func<Task> addAbsence,
        Func<ShiftAssignmentSummary, Task> selectReplacement)
    {
        this.occurrence = occurrence;
        this.local = local;
        this.addAbsence = addAbsence;
        this.selectReplacement = selectReplacement;

        Title = "Eigene Schicht";
        SetDynamicResource(VisualElement.BackgroundColorProperty, "FullscreenWindowBackground");
        // The chrome wrapper receives Close, the same guarded method the buttons use.
        Content = ShiftPlanningChrome.Wrap(Build(), true, Close);
    }

    private View Build()
    {
        var stack = new VerticalStackLayout
        {
            Spacing = 12,
            Padding = new Thickness(22, 16, 22, 24),
            Children =
            {
                new Label { Text = "Eigene Schicht", FontSize = 24, FontAttributes = FontAttributes.Bold },
                new Label { Text = occurrence.Title, FontSize = 19, FontAttributes = FontAttributes.Bold },
                new Label
                {
                    Text = $"{local(occurrence.StartsAtUtc):dddd, dd. MMMM yyyy HH:mm} – {local(occurrence.EndsAtUtc):dd.MM.yyyy HH:mm}"
                },
                new Label
                {
                    Text = $"{occurrence.CalendarName} · {occurrence.ShiftTypeName} · Status: {occurrence.Status}",
                    TextColor = Color.FromArgb("#475569")
                }
            }
        };

        var actions = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap, Direction = Microsoft.Maui.Layouts.FlexDirection.Row };
        actions.Add(Action("Abwesenheit eintragen", "ShiftOwn_AddAbsence", async () =>
        {
            // Awaiting Close first means the absence callback starts after the page has been
            // popped, when it was on the modal stack.
            await Close();
            await addAbsence();
        }, "danger"));
        // Adds one replacement button per own assignment with status "assigned". A user with no
        // such assignment gets only the absence button.
        foreach (var assignment in occurrence.Assignments.Where(x => x.IsOwn && x.Status == "assigned"))
        {
            // The count is the same on every pass. When it is above one, the role name is appended
            // so the buttons differ. For example, two own assignments give "Vertretung auswählen ·
            // " followed by each role.
            var count = occurrence.Assignments.Count(x => x.IsOwn && x.Status == "assigned");
            var text = count == 1
                ? "Vertretung auswählen"
                : $"Vertretung auswählen · {assignment.RoleDisplayName}";
            // The assignment ID keeps each button's AutomationId unique.
            actions.Add(Action(text, $"ShiftOwn_SelectReplacement_{assignment.AssignmentId}", async () =>
            {
                await Close();
                await selectReplacement(assignment);
            }));
        }
        stack.Add(actions);

        stack.Add(new Label
        {
            Text = "Besetzung und Verfügbarkeitsstatus",
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(0, 8, 0, 0)
        });
        // Cards cover every assigned member, not just the user. Assignments with any other status
        // are not shown.
        foreach (var assignment in occurrence.Assignments.Where(x => x.Status == "assigned"))
        {
            var availability = assignment.InternalAvailability switch
            {
                "available" => "Verfügbar",
                "unavailable" => "Abwesend",
                _ => "Nicht angegeben"
            };
            // A window is shown only when both start and end are set. If either is missing, the
            // text falls back to "Zeitraum nicht sichtbar".
            var participation = assignment.ParticipationStartUtc is { } start &&
                                assignment.ParticipationEndUtc is { } end
                ? $"{local(start):dd.MM. HH:mm}–{local(end):dd.MM. HH:mm}"
                : "Zeitraum nicht sichtbar";
            // Only ReplacementMemberId decides whether the line is added. Its start and end are
            // then read as present, and the name falls back to "Mitglied".
            var replacement = assignment.ReplacementMemberId is null
                ? string.Empty
                : $"\nBestätigte Vertretung: {assignment.ReplacementMemberDisplayName ?? "Mitglied"} · {local(assignment.ReplacementStartUtc!.Value):dd.MM. HH:mm}–{local(assignment.ReplacementEndUtc!.Value):dd.MM. HH:mm}";
            // Own assignments stand out with a red two-pixel border and a tinted background. Other
            // cards get a thin grey border on white.
            var row = new Border
            {
                Padding = 12,
                Stroke = new SolidColorBrush(Color.FromArgb(assignment.IsOwn ? "#E8172F" : "#CBD5E1")),
                StrokeThickness = assignment.IsOwn ? 2 : 1,
                BackgroundColor = Color.FromArgb(assignment.IsOwn ? "#FFF4F5" : "#FFFFFF"),
                Content = new VerticalStackLayout
                {
                    Spacing = 3,
                    Children =
                    {
                        new Label
                        {
                            // Falls back to the raw member ID when no display name is given.
                            Text = assignment.MemberDisplayName ?? assignment.MemberId.ToString(),
                            FontAttributes = FontAttributes.Bold,
                            FontSize = 15
                        },
                        new Label
                        {
                            Text = $"Funktion: {assignment.RoleDisplayName}" +
                                   (assignment.VehicleDisplayName is null ? string.Empty : $" · Fahrzeug: {assignment.VehicleDisplayName}")
                        },
                        new Label
                        {
                            Text = $"Verfügbarkeit: {availability} · Teilnahme: {participation}{replacement}",
                            TextColor = Color.FromArgb(
                                assignment.InternalAvailability == "unavailable" ? "#B42318" : "#475569")
                        }
                    }
                }
            };
            stack.Add(row);
        }
        // Checks the whole assignment list, so the hint appears only when there are no assignments
        // of any status.
        if (occurrence.Assignments.Count == 0)
        {
            stack.Add(new Label
            {
                Text = "Für diese Schicht sind noch keine Mitglieder eingeteilt.",
                TextColor = Color.FromArgb("#64748B")
            });
        }

        stack.Add(Action("Schließen", "ShiftOwn_Close", Close));
        return new ScrollView { Content = stack };
    }

    /// <summary>
    /// Only the tone "danger" gives the red filled style. Any other value, including the default,
    /// gives the light secondary style.
    /// </summary>
    private static Button Action(string text, string id, Func<Task> action, string tone = "secondary")
    {
        var destructive = tone == "danger";
        var button = new Button
        {
            Text = text,
            AutomationId = id,
            MinimumHeightRequest = 40,
            Padding = new Thickness(14, 7),
            Margin = new Thickness(0, 0, 8, 8),
            CornerRadius = 5,
            BorderWidth = 1,
            BackgroundColor = Color.FromArgb(destructive ? "#E8172F" : "#F8FAFC"),
            TextColor = Color.FromArgb(destructive ? "#FFFFFF" : "#162536"),
            BorderColor = Color.FromArgb(destructive ? "#E8172F" : "#CBD5E1")
        };
        // The screen-reader description repeats the visible text.
        SemanticProperties.SetDescription(button, text);
        // The handler awaits the supplied action, so Close and the callback run in order within
        // one tap.
        button.Clicked += async (_, _) => await action();
        return button;
    }

    private async Task Close()
    {
        if (closing)
            return;

        closing = true;
        // The page pops only when it sits on the modal stack. Otherwise the flag is still set and
        // nothing is popped.
        if (Navigation.ModalStack.Contains(this))
            await Navigation.PopModalAsync();
    }

    protected override bool OnBackButtonPressed()
    {
        // Closing runs without being awaited. Returning true stops the default back navigation, so
        // the page leaves only through Close.
        _ = Close();
        return true;
    }
}
