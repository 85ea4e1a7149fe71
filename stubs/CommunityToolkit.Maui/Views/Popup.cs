// Stand-in for CommunityToolkit.Maui (not served here): a popup is shown as a modal page on the
// caller's navigation (PopupPage); CloseAsync pops that page and hands the result back to the
// awaiting ShowPopupAsync.
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Views;

public class Popup : ContentView
{
    public static readonly BindableProperty CanBeDismissedByTappingOutsideOfPopupProperty =
        BindableProperty.Create(nameof(CanBeDismissedByTappingOutsideOfPopup), typeof(bool), typeof(Popup), true);

    public bool CanBeDismissedByTappingOutsideOfPopup
    {
        get => (bool)GetValue(CanBeDismissedByTappingOutsideOfPopupProperty);
        set => SetValue(CanBeDismissedByTappingOutsideOfPopupProperty, value);
    }

    public event EventHandler? Opened;

    public event EventHandler? Closed;

    /// <summary>
    /// Closes the popup; the result reaches ShowPopupAsync (for Popup&lt;T&gt; when it is a T).
    /// </summary>
    public Task CloseAsync(object? result = null, CancellationToken token = default)
        => FindPage().CloseAsync(result, dismissed: false, token);

    public Task CloseAsync(CancellationToken token) => CloseAsync(null, token);

    internal void RaiseOpened() => Opened?.Invoke(this, EventArgs.Empty);

    internal void RaiseClosed() => Closed?.Invoke(this, EventArgs.Empty);

    private PopupPage FindPage()
    {
        for (Element? e = Parent; e is not null; e = e.Parent)
        {
            if (e is PopupPage page)
                return page;
        }

        throw new InvalidOperationException("Unable to close popup: it is not shown.");
    }
}

public class Popup<T> : Popup
{
    public Task CloseAsync(T result, CancellationToken token = default) => base.CloseAsync(result, token);
}

/// <summary>
/// The modal page that hosts a popup while it is shown. Back (the tap outside of a desktop popup)
/// dismisses it when both the popup and the options allow that.
/// </summary>
internal sealed class PopupPage : ContentPage
{
    private readonly TaskCompletionSource<(object? Result, bool Dismissed)> completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly bool canBeDismissed;

    public PopupPage(Popup popup, PopupOptions? options)
    {
        Popup = popup;
        canBeDismissed = popup.CanBeDismissedByTappingOutsideOfPopup && (options?.CanBeDismissedByTappingOutsideOfPopup ?? true);
        BackgroundColor = options?.PageOverlayColor ?? new PopupOptions().PageOverlayColor;
        Content = options?.Shape is null ? popup : new Microsoft.Maui.Controls.Border { StrokeShape = options.Shape, Content = popup };
    }

    public Popup Popup { get; }

    public Task<(object? Result, bool Dismissed)> Completion => completion.Task;

    public async Task CloseAsync(object? result, bool dismissed, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (completion.Task.IsCompleted)
            return;

        if (Navigation.ModalStack.Contains(this))
            await Navigation.PopModalAsync(false);

        Content = null;   // the closed popup is gone from the page, so its owner's host page is the one below
        Popup.RaiseClosed();
        completion.TrySetResult((result, dismissed));
    }

    protected override bool OnBackButtonPressed()
    {
        if (canBeDismissed)
            _ = CloseAsync(null, dismissed: true, CancellationToken.None);
        return true;
    }
}
