// Stand-in for SkiaSharp.Views.Maui (not served here): the builder hook the app calls at start.
using Microsoft.Maui.Hosting;

namespace SkiaSharp.Views.Maui.Controls.Hosting;

public static class AppHostBuilderExtensions
{
    /// <summary>
    /// The parts place no Skia canvas views on their pages, so no handlers are registered.
    /// </summary>
    public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
}
