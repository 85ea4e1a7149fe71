/*
 * A modal page for entering a time profile with a name, a start and end time, weekdays and holiday
 * handling. The constructor fills the controls either with defaults (all weekdays, 00:00 to 23:59)
 * or from the JSON values of an AaoEntityDto, and then builds the layout. Saving validates the
 * input, packs the weekdays into a bit mask and derives a holiday mode string, then completes
 * Completion and pops the modal. Cancelling completes Completion with null. Because closing calls
 * PopModalAsync, the page has to be pushed modally, and callers await Completion for the outcome.
 */
using System.Text.Json;
using FireDB.Shared.DTOs.Aao;

namespace FireDB.Views;

/// <summary>
/// WeekdayMask uses bit 0 for Montag through bit 6 for Sonntag, following WeekdayNames. HolidayMode
/// is "Any", "OnlyHolidays" or "ExcludeHolidays" as set by SaveClicked.
/// </summary>
internal sealed record AaoTimeProfileEditorResult(
    string Name,
    TimeSpan Start,
    TimeSpan End,
    int WeekdayMask,
    string HolidayMode);

internal sealed class AaoTimeProfileEditorPage : ContentPage
{
    private static readonly string[] WeekdayNames =
    [
        "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag", "Sonntag"
    ];

    private readonly Entry nameEntry = new() { Placeholder = "Bezeichnung" };
    private readonly TimePicker startPicker = new() { Time = new TimeSpan(0, 0, 0) };
    private readonly TimePicker endPicker = new() { Time = new TimeSpan(23, 59, 0) };
    /// <summary>
    /// Each checkbox index matches both the WeekdayNames index and the bit position in the mask.
    /// </summary>
    private readonly CheckBox[] weekdayChecks = Enumerable
        .Range(0, WeekdayNames.Length)
        .Select(_ => new CheckBox())
        .ToArray();
    private readonly CheckBox holidayCheck = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Completion from running inline inside
    /// TrySetResult, which would run before PopModalAsync.
    /// </summary>
    private readonly TaskCompletionSource<AaoTimeProfileEditorResult?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task<AaoTimeProfileEditorResult?> Completion => completion.Task;

    public AaoTimeProfileEditorPage(AaoEntityDto? source)
    {
        Title = source is null ? "Zeitraum anlegen" : "Zeitraum bearbeiten";
        SetDynamicResource(BackgroundColorProperty, "FullscreenWindowBackground");
        Padding = new Thickness(28);

        if (source is null)
        {
            foreach (var checkbox in weekdayChecks)
                checkbox.IsChecked = true;
        }
        else
        {
            nameEntry.Text = ReadString(source, "name");
            startPicker.Time = ReadTime(source, "start_time", new TimeSpan(0, 0, 0));
            endPicker.Time = ReadTime(source, "end_time", new TimeSpan(23, 59, 0));
            // 127 has all seven weekday bits set, so every day counts when no usable mask is
            // stored.
            var mask = ReadInt(source, "weekday_mask", 127);
            var mode = ReadString(source, "holiday_mode") ?? "Any";
            // An OnlyHolidays profile is saved with mask 127, so the mask is skipped here.
            // Otherwise reloading would tick every weekday and the next save would turn the
            // profile into "Any".
            if (mode != "OnlyHolidays")
            {
                for (var index = 0; index < weekdayChecks.Length; index++)
                    weekdayChecks[index].IsChecked = (mask & (1 << index)) != 0;
            }

            // ExcludeHolidays, or any other unknown mode, leaves the holiday box unticked.
            holidayCheck.IsChecked = mode is "Any" or "OnlyHolidays";
        }

        // Die Wochentage werden in einem eigenen Grid verdrahtet. Dadurch steht jede Checkbox in
        // derselben Zeile wie ihre Bezeichnung und die Feiertagsoption behält denselben Abstand.
        var weekdayGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            RowSpacing = 4,
        };
        for (var index = 0; index < WeekdayNames.Length; index++)
        {
            weekdayGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            weekdayGrid.Add(weekdayChecks[index], 0, index);
            weekdayGrid.Add(new Label
            {
                Text = WeekdayNames[index],
                VerticalTextAlignment = TextAlignment.Center,
            }, 1, index);
        }

        weekdayGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // Row 7 is the row added just above, directly below the seven weekday rows.
        weekdayGrid.Add(holidayCheck, 0, 7);
        weekdayGrid.Add(new Label { Text = "Feiertag", VerticalTextAlignment = TextAlignment.Center }, 1, 7);

        var saveButton = new Button { Text = "Speichern" };
        saveButton.SetDynamicResource(BackgroundColorProperty, "FullscreenPrimaryAccent");
        saveButton.SetDynamicResource(Button.TextColorProperty, "FullscreenPrimaryAccentForeground");
        var cancelButton = new Button { Text = "Abbrechen" };
        saveButton.Clicked += SaveClicked;
        // Cancelling reports null instead of a result.
        cancelButton.Clicked += async (_, _) => await CloseAsync(null);

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                MaximumWidthRequest = 620,
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 14,
                Children =
                {
                    new Label { Text = Title, FontSize = 24, FontAttributes = FontAttributes.Bold },
                    new Label { Text = "Bezeichnung" }, nameEntry,
                    new Label { Text = "Zeitraum Start" }, startPicker,
                    new Label { Text = "Zeitraum Ende" }, endPicker,
                    new Label { Text = "Gültig an Wochentagen", FontAttributes = FontAttributes.Bold },
                    weekdayGrid,
                    new HorizontalStackLayout
                    {
                        Spacing = 10,
                        HorizontalOptions = LayoutOptions.End,
                        Children = { cancelButton, saveButton },
                    },
                },
            },
        };
    }

    /// <summary>
    /// On a failed check the handler shows an alert and returns, so the page stays open for
    /// correction.
    /// </summary>
    private async void SaveClicked(object? sender, EventArgs e)
    {
        var name = nameEntry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            await DisplayAlert("Eingabe fehlt", "Eine Bezeichnung ist erforderlich.", "OK");
            return;
        }

        // Only equal times are rejected. A start after the end, such as 22:00 to 06:00, is
        // accepted.
        if (startPicker.Time == endPicker.Time)
        {
            await DisplayAlert("Ungültiger Zeitraum", "Start und Ende dürfen nicht identisch sein.", "OK");
            return;
        }

        if (!weekdayChecks.Any(x => x.IsChecked) && !holidayCheck.IsChecked)
        {
            await DisplayAlert("Eingabe fehlt", "Mindestens ein Wochentag oder Feiertag muss aktiviert sein.", "OK");
            return;
        }

        // Ticking Montag and Freitag gives 1 + 16 = 17.
        var mask = weekdayChecks.Select((checkbox, index) => checkbox.IsChecked ? 1 << index : 0).Sum();
        // Holiday ticked with no weekday gives OnlyHolidays, holiday ticked with weekdays gives
        // Any, and holiday unticked gives ExcludeHolidays.
        var holidayMode = holidayCheck.IsChecked
            ? mask == 0 ? "OnlyHolidays" : "Any"
            : "ExcludeHolidays";
        // After the check above, a zero mask only occurs together with OnlyHolidays. It is stored
        // as 127, and the constructor ignores the mask in that mode.
        if (mask == 0)
            mask = 127;

        await CloseAsync(new AaoTimeProfileEditorResult(
            name,
            startPicker.Time!.Value,
            endPicker.Time!.Value,
            mask,
            holidayMode));
    }

    private async Task CloseAsync(AaoTimeProfileEditorResult? result)
    {
        // TrySetResult fails once a result has already been set, for example on a second click of
        // Speichern. The modal is therefore popped only once.
        if (!completion.TrySetResult(result))
            return;
        await Navigation.PopModalAsync();
    }

    /// <summary>
    /// Returns null when the key is missing or the JSON value is not a string.
    /// </summary>
    private static string? ReadString(AaoEntityDto source, string key)
        => source.Values.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// The fallback applies when the key is missing or the number does not fit an Int32.
    /// </summary>
    private static int ReadInt(AaoEntityDto source, string key, int fallback)
        => source.Values.TryGetValue(key, out var value) && value.TryGetInt32(out var number)
            ? number
            : fallback;

    /// <summary>
    /// A missing or unparsable string, such as null from ReadString, makes TryParse fail and
    /// returns the fallback, while "08:30" parses to 8 h 30 min.
    /// </summary>
    private static TimeSpan ReadTime(AaoEntityDto source, string key, TimeSpan fallback)
        => TimeSpan.TryParse(ReadString(source, key), out var value) ? value : fallback;
}
