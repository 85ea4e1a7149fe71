using Microsoft.Maui.Graphics;

namespace FELIS.Module;

/// <summary>
/// One journal entry as shown in the journal list. Feedback entries (kind "rueckmeldung") carry a
/// badge and a highlighted card.
/// </summary>
public sealed class JournalEventVm
{
    public DateTime EventUtc { get; init; }
    public string Message { get; init; } = "";
    public string Kind { get; init; } = "";

    public bool IsRueckmeldung => string.Equals(Kind, "rueckmeldung", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The server time is UTC; an unspecified kind is read as UTC before converting to local time.
    /// </summary>
    public string LocalTimeText =>
        (EventUtc.Kind == DateTimeKind.Local ? EventUtc : DateTime.SpecifyKind(EventUtc, DateTimeKind.Utc).ToLocalTime())
        .ToString("dd.MM.yyyy HH:mm:ss");

    public string BadgeText => IsRueckmeldung ? "Rückmeldung" : "";
    public bool ShowBadge => BadgeText.Length > 0;

    public Color TimeTextColor => IsRueckmeldung ? Color.FromArgb("#C62828") : Colors.Gray;
    public Color MessageTextColor => IsRueckmeldung ? Color.FromArgb("#C62828") : Colors.Black;
    public Color CardBackground => IsRueckmeldung ? Color.FromArgb("#FFEBEE") : Colors.White;
}
