// Stand-in for CommunityToolkit.Maui (not served here): options for showing a popup.
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace CommunityToolkit.Maui;

public class PopupOptions
{
    /// <summary>
    /// Both this and the popup's own flag must allow it for a tap outside (or back) to dismiss.
    /// </summary>
    public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;

    /// <summary>
    /// Background of the modal page that hosts the popup.
    /// </summary>
    public Color PageOverlayColor { get; set; } = Colors.Black.WithAlpha(0.3f);

    /// <summary>
    /// Border shape around the popup; null shows it without a border.
    /// </summary>
    public Shape? Shape { get; set; }
}
