/*
 * Animates its parts in once the view is attached to a parent: the root fades and slides in first,
 * then the title and action element together. About 1.5 seconds later the action element slides to
 * X = 40. A bounce command briefly scales the action element up and back.
 */
using System.Windows.Input;
using CommunityToolkit.Maui.Views;
using FireDB.Views.Popups;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace FireDB.Views;

public partial class TestAni : ContentView
{
    // ---- Lifecycle / UI laden ----

    MainPage? _mainPage;
    public TestAni(MainPage mainPage)
    {
        InitializeComponent();
        _mainPage = mainPage;
    }

    protected override async void OnParentSet()
    {
        base.OnParentSet();

        // OnParentSet also runs when the view is removed, and then Parent is null, so the intro
        // animations run only on attach.
        if (Parent == null)
            return;

        // 1) Root einblenden
        await Task.WhenAll(
            Root.FadeTo(1, 300),
            Root.TranslateTo(Root.TranslationX, 0, 300, Easing.CubicOut)
        );

        // 2) Titel einblenden
        await Task.WhenAll(
            Title.FadeTo(1, 250),
            Action.TranslateTo(0, Action.TranslationY, 300, Easing.CubicOut),
            Action.FadeTo(1, 250)
        );

        // 3) Button von links reinschieben
        _ = Task.Run(async () =>
        {
            await Task.Delay(1500); // kleine Verzögerung
            // The delay runs on a background thread, so the animation has to be sent back to the
            // main thread.
            await MainThread.InvokeOnMainThreadAsync(() =>
                Action.TranslateTo(40, Action.TranslationY, 300, Easing.CubicOut));
        });
    }

    /// <summary>
    /// Each read of this property creates a new Command instance.
    /// </summary>
    public ICommand BounceCommand => new Command(async () =>
    {
        // Scale up
        await Action.ScaleTo(1.08, 90, Easing.CubicOut);
        // Scale down
        await Action.ScaleTo(1.0, 90, Easing.CubicIn);
    });
}
