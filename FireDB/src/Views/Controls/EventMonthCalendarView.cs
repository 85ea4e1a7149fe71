/*
 * Shows a .NET MAUI month calendar with a header row of weekday abbreviations, a leading column of
 * ISO week numbers and one 50-wide bordered cell per day. The state is the current month,
 * normalized to day 1, and the event list. Setting either one rebuilds the whole grid through
 * Render. The arrow buttons move the month, render it and then raise MonthChanged, so a host can
 * load that month's items and pass them in with SetEvents. Tapping a day that has items raises
 * DayEventsSelected with that day's list.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System;

namespace FireDB.Views.Controls;

/// <summary>
/// None makes a cell show the first item's title; any other value switches the whole cell to
/// coloured strips, one column each for Service, Event and Course.
/// </summary>
public enum CalendarEventBand { None, Service, Event, Course }

/// <summary>
/// Placement uses only the calendar day of Date, since Render groups on Date.Date and ignores the
/// time; Payload is passed through untouched to DayEventsSelected handlers.
/// </summary>
public sealed record CalendarEventItem(
    string Id,
    DateTime Date,
    string Title,
    object? Payload = null,
    CalendarEventBand Band = CalendarEventBand.None);

public sealed class EventMonthCalendarView : ContentView
{
    private readonly Grid _calendarGrid;
    private readonly Label _monthLabel;
    private readonly List<CalendarEventItem> _events = new();
    /// <summary>
    /// Monday-first order matches the offset computed in Render; entry i goes into grid column i +
    /// 1.
    /// </summary>
    private readonly string[] _weekDays = { "Mo", "Di", "Mi", "Do", "Fr", "Sa", "So" };
    /// <summary>
    /// Always kept on day 1 of a month, so DayOfWeek gives the weekday the month starts on.
    /// </summary>
    private DateTime _currentMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    /// <summary>
    /// Raised only by the arrow buttons and after re-rendering; assigning CurrentMonth from code
    /// does not raise it.
    /// </summary>
    public event Action<DateTime>? MonthChanged;
    public event Action<IReadOnlyList<CalendarEventItem>>? DayEventsSelected;

    public EventMonthCalendarView()
    {
        HorizontalOptions = LayoutOptions.Center;

        _monthLabel = new Label
        {
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            TextColor = PrimaryText,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            WidthRequest = 230
        };

        _calendarGrid = new Grid
        {
            HorizontalOptions = LayoutOptions.Center,
            RowSpacing = 4,
            ColumnSpacing = 4
        };

        var content = new VerticalStackLayout
        {
            Spacing = 8,
            HorizontalOptions = LayoutOptions.Center
        };

        content.Children.Add(BuildNavigation());
        content.Children.Add(_calendarGrid);

        Content = content;
        // Render writes to _monthLabel and _calendarGrid, so it can only run after both are
        // assigned.
        Render();
    }

    public DateTime CurrentMonth
    {
        get => _currentMonth;
        set
        {
            // Drops day and time, e.g. a value on the 17th at 14:00 becomes the 1st of that month
            // at midnight.
            _currentMonth = new DateTime(value.Year, value.Month, 1);
            Render();
        }
    }

    /// <summary>
    /// Replaces the list rather than merging into it and re-renders at once; items outside the
    /// shown month are kept and appear when navigating to their month.
    /// </summary>
    public void SetEvents(IEnumerable<CalendarEventItem> events)
    {
        _events.Clear();
        _events.AddRange(events);
        Render();
    }

    private View BuildNavigation()
    {
        Button previousButton = CreateNavigationButton("<");
        previousButton.Clicked += (_, _) =>
        {
            // The setter renders before the event fires, so handlers read the new month; AddMonths
            // on day 1 never has to clamp the day.
            CurrentMonth = CurrentMonth.AddMonths(-1);
            MonthChanged?.Invoke(CurrentMonth);
        };

        Button nextButton = CreateNavigationButton(">");
        nextButton.Clicked += (_, _) =>
        {
            CurrentMonth = CurrentMonth.AddMonths(1);
            MonthChanged?.Invoke(CurrentMonth);
        };

        return new HorizontalStackLayout
        {
            Spacing = 18,
            HorizontalOptions = LayoutOptions.Center,
            Children = { previousButton, _monthLabel, nextButton }
        };
    }

    private void Render()
    {
        // Every render starts from an empty grid, which discards the old cells and their tap
        // handlers.
        _calendarGrid.Children.Clear();
        _calendarGrid.RowDefinitions.Clear();
        _calendarGrid.ColumnDefinitions.Clear();

        _monthLabel.Text = CurrentMonth.ToString("MMMM yyyy", CultureInfo.CurrentCulture);

        // Column 0, 44 wide, holds the week labels; columns 1 to 7 hold the days.
        _calendarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = 44 });
        for (int i = 0; i < 7; i++)
        {
            _calendarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = 50 });
        }

        // DayOfWeek counts Sunday as 0, so adding 6 mod 7 maps Monday to 0 and Sunday to 6; a
        // month that starts on Sunday gives (0 + 6) % 7 = 6, which puts day 1 in the last column.
        int firstDayOffset = ((int)CurrentMonth.DayOfWeek + 6) % 7;
        int daysInMonth = DateTime.DaysInMonth(CurrentMonth.Year, CurrentMonth.Month);
        // Rows needed for the leading blanks plus the days, e.g. offset 6 with 31 days gives
        // ceil(37 / 7) = 6, and offset 0 with 28 days gives 4.
        int weekCount = (int)Math.Ceiling((firstDayOffset + daysInMonth) / 7.0);

        // Row 0, 24 high, holds the weekday labels above the week rows.
        _calendarGrid.RowDefinitions.Add(new RowDefinition { Height = 24 });
        for (int week = 0; week < weekCount; week++)
        {
            _calendarGrid.RowDefinitions.Add(new RowDefinition { Height = 50 });
        }

        for (int i = 0; i < _weekDays.Length; i++)
        {
            var weekDayLabel = new Label
            {
                Text = _weekDays[i],
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                TextColor = PrimaryText,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(weekDayLabel, i + 1);
            _calendarGrid.Children.Add(weekDayLabel);
        }

        // The month filter runs first, so the dictionary holds only days of the shown month; items
        // on the same day share one list in their original order.
        var eventsByDay = _events
            .Where(x => x.Date.Year == CurrentMonth.Year && x.Date.Month == CurrentMonth.Month)
            .GroupBy(x => x.Date.Date)
            .ToDictionary(x => x.Key, x => x.ToList());

        for (int week = 0; week < weekCount; week++)
        {
            // Monday of each row, e.g. offset 3 puts row 0 three days before the 1st, in the
            // previous month; every day of one Monday-to-Sunday week has the same ISO week number,
            // so that Monday stands for the row.
            DateTime weekDate = CurrentMonth.AddDays((week * 7) - firstDayOffset);
            // The format "00" pads the number to two digits, e.g. week 5 shows as KW05.
            var weekLabel = new Label
            {
                Text = $"KW{ISOWeek.GetWeekOfYear(weekDate):00}",
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                TextColor = PrimaryText,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            Grid.SetRow(weekLabel, week + 1);
            _calendarGrid.Children.Add(weekLabel);
        }

        for (int day = 1; day <= daysInMonth; day++)
        {
            var date = new DateTime(CurrentMonth.Year, CurrentMonth.Month, day);
            // Position counted from the grid's first day cell, e.g. offset 6 puts day 1 at index 6
            // (row 1, column 7) and day 2 at index 7 (row 2, column 1).
            int index = firstDayOffset + day - 1;
            int row = (index / 7) + 1;
            int column = (index % 7) + 1;

            // Days without items get an empty list, so BuildDayCell can count them without a null
            // check.
            eventsByDay.TryGetValue(date, out List<CalendarEventItem>? dayEvents);

            View cell = BuildDayCell(date, dayEvents ?? new List<CalendarEventItem>());
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, column);
            _calendarGrid.Children.Add(cell);
        }
    }

    /// <summary>
    /// With any banded item, the title is hidden and the bottom padding grows to 17 to clear the
    /// 15-high strip laid over it. Otherwise a day with items shows its first title on the
    /// highlight background.
    /// </summary>
    private View BuildDayCell(DateTime date, List<CalendarEventItem> events)
    {
        bool hasEvents = events.Count > 0;
        bool isToday = date.Date == DateTime.Today;
        // One banded item is enough to switch the whole cell to strip mode, even if other items on
        // that day have Band None.
        bool hasStatusBand = events.Any(x => x.Band != CalendarEventBand.None);

        var cellContent = new Grid
        {
            Padding = new Thickness(3, 2, 3, hasStatusBand ? 17 : 2),
            RowDefinitions =
            {
                new RowDefinition { Height = 18 },
                new RowDefinition { Height = GridLength.Star }
            }
        };

        var headerGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };

        headerGrid.Children.Add(new Label
        {
            Text = date.Day.ToString(CultureInfo.InvariantCulture),
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            TextColor = PrimaryText,
            HorizontalTextAlignment = TextAlignment.Start
        });

        // The plus sign marks two or more items, because the cell never draws more than the first
        // title.
        if (events.Count > 1)
        {
            var moreIndicator = new Label
            {
                Text = "+",
                FontSize = 26,
                FontAttributes = FontAttributes.Bold,
                TextColor = EventBorder,
                HorizontalTextAlignment = TextAlignment.End,
                VerticalTextAlignment = TextAlignment.Start,
                Margin = new Thickness(0, -8, 1, 0)
            };
            Grid.SetColumn(moreIndicator, 1);
            headerGrid.Children.Add(moreIndicator);
        }

        cellContent.Children.Add(headerGrid);

        if (hasEvents && !hasStatusBand)
        {
            var titleLabel = new Label
            {
                Text = events[0].Title,
                FontSize = 9,
                FontAttributes = FontAttributes.Bold,
                TextColor = PrimaryText,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 2
            };
            Grid.SetRow(titleLabel, 1);
            cellContent.Children.Add(titleLabel);
        }

        // A Grid without row or column definitions stacks its children, so the strip added later
        // sits on top of the bottom of cellContent.
        var layeredContent = new Grid();
        layeredContent.Children.Add(cellContent);

        if (hasStatusBand)
        {
            var bands = new Grid
            {
                HeightRequest = 15,
                VerticalOptions = LayoutOptions.End,
                ColumnSpacing = 0,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };

            // The strip columns keep a fixed order; inactive ones are transparent, so an active
            // band stays in its column.
            AddBand(bands, 0, events.Any(x => x.Band == CalendarEventBand.Service), ServiceBand);
            AddBand(bands, 1, events.Any(x => x.Band == CalendarEventBand.Event), EventBand);
            AddBand(bands, 2, events.Any(x => x.Band == CalendarEventBand.Course), CourseBand);

            layeredContent.Children.Add(bands);
        }

        // The border colour prefers today over having items over the default, and today also gets
        // the thicker 3-unit stroke.
        var box = new Border
        {
            WidthRequest = 50,
            HeightRequest = 50,
            Stroke = isToday ? TodayBorder : hasEvents ? EventBorder : BorderColor,
            StrokeThickness = isToday ? 3 : 1,
            BackgroundColor = hasEvents && !hasStatusBand ? EventBackground : Colors.White,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Content = layeredContent
        };

        // Only days with items are tappable; the handler passes on the same list that Render
        // looked up for this day.
        if (hasEvents)
        {
            var tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += (_, _) => DayEventsSelected?.Invoke(events);
            box.GestureRecognizers.Add(tapGesture);
        }

        return box;
    }

    /// <summary>
    /// Adds a BoxView even when the band is inactive, so each of the three columns always holds one
    /// child.
    /// </summary>
    private static void AddBand(Grid bands, int column, bool active, Color color)
    {
        var band = new BoxView
        {
            Color = active ? color : Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        Grid.SetColumn(band, column);
        bands.Children.Add(band);
    }

    /// <summary>
    /// Builds both arrow buttons with the same size and colours.
    /// </summary>
    private static Button CreateNavigationButton(string text)
    {
        return new Button
        {
            Text = text,
            WidthRequest = 38,
            HeightRequest = 34,
            Padding = new Thickness(0),
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            BackgroundColor = Color.FromArgb("#4F46E5"),
            TextColor = Colors.White,
            CornerRadius = 6
        };
    }

    /// <summary>
    /// As static readonly fields, the colours are initialized before any instance is constructed,
    /// so the constructor can already use PrimaryText.
    /// </summary>
    private static readonly Color PrimaryText = Color.FromArgb("#111827");
    private static readonly Color BorderColor = Color.FromArgb("#D1D5DB");
    private static readonly Color EventBackground = Color.FromArgb("#FDE68A");
    private static readonly Color EventBorder = Color.FromArgb("#B45309");
    private static readonly Color TodayBorder = Color.FromArgb("#DC2626");
    private static readonly Color ServiceBand = Color.FromArgb("#3B82F6");
    private static readonly Color EventBand = Color.FromArgb("#FACC15");
    private static readonly Color CourseBand = Color.FromArgb("#22C55E");
}
