// Stand-in for CommunityToolkit.Maui (not served here): a toast shows its text as one line on
// standard output, this host's screen.
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Alerts;

public sealed class Toast : IToast
{
    private readonly string text;

    private Toast(string text) => this.text = text;

    public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14)
        => new Toast(message ?? string.Empty);

    public Task Show(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        Console.Out.WriteLine("Toast: " + text.ReplaceLineEndings(" "));
        return Task.CompletedTask;
    }
}
