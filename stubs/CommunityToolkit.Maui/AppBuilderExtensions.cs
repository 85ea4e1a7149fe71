// Stand-in for CommunityToolkit.Maui (not served here): the builder hook the app calls at start.
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    /// <summary>
    /// Popups, alerts and the file saver of this stand-in need no handlers or services, so nothing
    /// is registered.
    /// </summary>
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
}
