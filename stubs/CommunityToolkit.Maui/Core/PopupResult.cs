// Stand-in for CommunityToolkit.Maui (not served here): what ShowPopupAsync hands back.
namespace CommunityToolkit.Maui.Core;

public interface IPopupResult
{
    /// <summary>
    /// True when the popup was dismissed (tap outside / back) rather than closed by its own code.
    /// </summary>
    bool WasDismissedByTappingOutsideOfPopup { get; }
}

public interface IPopupResult<out T> : IPopupResult
{
    /// <summary>
    /// The value the popup passed to CloseAsync; default when dismissed or closed without one.
    /// </summary>
    T? Result { get; }
}

internal sealed record PopupResult<T>(T? Result, bool WasDismissedByTappingOutsideOfPopup) : IPopupResult<T>;
